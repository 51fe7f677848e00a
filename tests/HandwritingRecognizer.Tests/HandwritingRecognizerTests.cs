using System.Text.Json;
using Xunit;

public class HandwritingRecognizerTests
{
    // A horizontal stroke, then a vertical one crossing it: 十.
    static readonly short[] Cross = { 100, 500, 500, 500, 900, 500, -1, 0, 500, 100, 500, 500, 500, 900 };

    static JsonElement Json(string reply)
    {
        return JsonDocument.Parse(reply).RootElement;
    }

    [Fact]
    public void PlainReplyListsTheCandidatesTabSeparated()
    {
        string[] cands = new HandwritingRecognizer().hwRecognize2(Cross, "zh", 1, 5).Split('\t');

        Assert.Equal(5, cands.Length);
        Assert.Equal("十", cands[0]);
    }

    [Fact]
    public void JsonReplyHasCodeErrorAndCandidates()
    {
        HandwritingRecognizer recognizer = new HandwritingRecognizer();
        recognizer.setOutJson(true);

        JsonElement reply = Json(recognizer.hwRecognize2(Cross, "zh", 1, 3));

        Assert.Equal(0, reply.GetProperty("code").GetInt32());
        Assert.Equal("", reply.GetProperty("error").GetString());
        Assert.Equal(3, reply.GetProperty("cands").GetArrayLength());
        Assert.Equal("十", reply.GetProperty("cands")[0].GetString());
    }

    [Fact]
    public void BoxesComeOnlyWithSetOutRect()
    {
        HandwritingRecognizer recognizer = new HandwritingRecognizer();
        recognizer.setOutJson(true);

        Assert.False(Json(recognizer.hwRecognize2(Cross, "zh", 1, 5)).TryGetProperty("boxs", out _));

        recognizer.setOutRect(true);
        JsonElement box = Json(recognizer.hwRecognize2(Cross, "zh", 1, 5)).GetProperty("boxs")[0];
        Assert.Equal("[100,100,900,900]", box.GetRawText());
    }

    [Fact]
    public void NumberFactoidKeepsOnlyDigits()
    {
        short[] vertical = { 500, 100, 500, 400, 500, 700, 500, 900 };

        string[] cands = new HandwritingRecognizer().hwRecognize2(vertical, "number", 1, 10).Split('\t');

        Assert.Equal("1", cands[0]);
        Assert.All(cands, c => Assert.True(char.IsDigit(c, 0) && c.Length == 1, c));
    }

    [Fact]
    public void BadInputGivesTheErrorText()
    {
        short[] points = { 100, 100, 200, 200, 300, 300, 400, 400 };
        (short[] sks, string lang, int count, string error)[] cases =
        {
            (new short[] { 100, 100, 200, 200, 300, 300, 400, 400, 500 }, "zh", 5, "笔迹参数不正确！"),
            (new short[] { 100, 100, 200, 200, 300, 300 }, "zh", 5, "笔迹点数太少，请检查！"),
            (new short[] { -1, 0, -1, 0, -1, 0, -1, -1 }, "zh", 5, "笔迹数据为空！"),
            (points, "zh", 0, "Count cannot be zero!"),
            (new short[0], "zh", 5, "no sk data!"),
            (points, "ko", 5, "引擎发生异常: No recognizer is installed for LCID 1042"),
        };
        HandwritingRecognizer recognizer = new HandwritingRecognizer();
        foreach (var c in cases)
            Assert.Equal("error = " + c.error, recognizer.hwRecognize2(c.sks, c.lang, 1, c.count));

        recognizer.setOutJson(true);
        JsonElement reply = Json(recognizer.hwRecognize2(points, "ko", 1, 5));
        Assert.Equal(-1, reply.GetProperty("code").GetInt32());
        Assert.Equal(cases[5].error, reply.GetProperty("error").GetString());
        Assert.False(reply.TryGetProperty("cands", out _));
    }

    [Fact]
    public void TextEntryReadsTheStrokeText()
    {
        HandwritingRecognizer recognizer = new HandwritingRecognizer();

        Assert.StartsWith("十\t", recognizer.hwRecognize("100,500,500,500,900,500,-1,0,500,100,500,500,500,900", "zh", "1", ""));
        Assert.Equal("error = no sk data!", recognizer.hwRecognize("100,500,a,b", "zh", "1", "5"));
    }
}
