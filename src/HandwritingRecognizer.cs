/*
 * Wraps the Windows ink automation library as a COM-visible handwriting recognizer. Callers pass
 * stroke points as comma text or a short array, plus a language code, a single-character flag and
 * a candidate count, and get candidates back as tab-separated text or a JSON object. hwRecognize
 * parses its text arguments and calls hwRecognize2, which takes the mutex, trims memory every so
 * often and runs hwRecognize_Prv. That method resets the reply fields, builds an option bitmask
 * and calls doRecog, which fills g_results and g_boxs through the shared InkCollector. outResult
 * then formats those fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

using MSINKAUTLib;

/// <summary>
/// AutoDispatch exposes the public methods to late-bound COM clients through IDispatch, and the
/// fixed GUID gives the class a stable COM identity.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDispatch)]
[Guid("AE5CD86E-8F4E-4FA1-860E-337C0DB634AC")]

public class HandwritingRecognizer
{
    /// <summary>
    /// The collector's Ink object holds the strokes between inputStrokes and doRecog, so every call
    /// shares this one ink store.
    /// </summary>
    InkRecognizers g_regs = null;
    InkCollector g_ic = null;
    /// <summary>
    /// Set to true only after the recognizers, the collector and the mutex have all been created.
    /// </summary>
    bool g_bInited = false;
    Mutex g_mutex = null;
    /// <summary>
    /// Counts calls so that autoClearMemory can act on every 1000th one.
    /// </summary>
    long g_count = 0;

    /// <summary>
    /// These output flags persist across calls; hwRecognize2 passes their current values on, so
    /// setOutJson and setOutRect must be called beforehand to take effect.
    /// </summary>
    bool g_bJson = false;
    bool g_bRect = false;

    String g_errorMsg;
    List<String> g_results;
    /// <summary>
    /// Stays null unless the last recognition asked for boxes and got a result.
    /// </summary>
    List<InkRectangle> g_boxs;

    /// <summary>
    /// The low nibble holds one language or factoid value (0 to 9), compared after masking with
    /// 0x0F; 0x10, 0x20 and 0x40 are independent flag bits above it.
    /// </summary>
    const int DWOPTION_DEFAULT = 0x0000;
    const int DWOPTION_NUMBER	= 0x0001;   // 强制纯数字
    const int DWOPTION_DIGIT	= 0x0002;   // 数字与小数点
    const int DWOPTION_ENG		= 0x0003;   // 简单英文
    const int DWOPTION_CHS		= 0x0004;   // 简体中文
    const int DWOPTION_CHT		= 0x0005;   // 繁体中文
    const int DWOPTION_JPN		= 0x0006;   // 日文
    const int DWOPTION_KOR		= 0x0007;   // 朝文
    const int DWOPTION_SYMB     = 0x0008;   // 符号
    const int	DWOPTION_RARE		= 0x0009;   // 生僻字
    const int DWOPTION_ONECHAR = 0x0010;	// 强制一笔一候选
    const int DWOPTION_MULCHAR = 0x0020;	// 支持多个字符识别

    const int DWOPTION_WORDLIST = 0x0040;  // 联想候选

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);
    
    /// <summary>
    /// If any of the three COM objects fails to construct, g_bInited stays false and every public
    /// call returns the not-initialized error.
    /// </summary>
    public HandwritingRecognizer()
    {
        try
        {
            // The reply fields come first, so a failed init can still be reported.
            g_errorMsg = ""; g_results = new List<string>();
            g_regs = new InkRecognizersClass();
            g_ic = new InkCollectorClass();
            g_mutex = new Mutex();
            g_bInited = true;
        }
        catch (Exception e)
        {
            g_bInited = false;
            Console.WriteLine("Init error:" + e.Message);
        }
    }

    /// <summary>
    /// Maps the masked low nibble to the locale id passed to GetDefaultRecognizer. NUMBER, DIGIT
    /// and ENG share one id, RARE shares JPN's id, and SYMB or DEFAULT fall through to 0. For
    /// example, option 0x54 &amp; 0x0F = 4 (CHS) yields 2052.
    /// </summary>
    int getLcidByOption(int option)
    {
        int option2 = option & 0x0F;

        if (option2 == DWOPTION_NUMBER)
        {
            return 1033;
        }
        else if (option2 == DWOPTION_DIGIT)
        {
            return 1033;
        }
        else if (option2 == DWOPTION_ENG)
        {
            return 1033;
        }
        else if (option2 == DWOPTION_CHS)
        {
            return 2052;
        }
        else if (option2 == DWOPTION_CHT)
        {
            return 1028;
        }
        else if (option2 == DWOPTION_JPN)
        {
            return 1041;
        }
        else if (option2 == DWOPTION_RARE)
        {
            return 1041;
        }
        else if (option2 == DWOPTION_KOR)
        {
            return 1042;
        }

        return 0;
    }

    /// <summary>
    /// Turns the ONECHAR and MULCHAR bits into recognition mode flags; both bits can be set
    /// together, and neither set gives IRM_None.
    /// </summary>
    InkRecognitionModes getFlagByOption(int option)
    {
        InkRecognitionModes flag = InkRecognitionModes.IRM_None;

        if ((option & DWOPTION_ONECHAR) != 0)
            flag |= InkRecognitionModes.IRM_WordModeOnly;

        if ((option & DWOPTION_MULCHAR) != 0)
            flag |= InkRecognitionModes.IRM_Coerce;

        return flag;
    }

    /// <summary>
    /// Picks the factoid string that narrows the recognizer's vocabulary. ENG and any unmatched
    /// nibble both give "DEFAULT".
    /// </summary>
    String getFactoidByOption(int option)
    {
        int option2 = option & 0x0F;
        if (option2 == DWOPTION_NUMBER)
        {
            return "NUMBER";
        }
        if (option2 == DWOPTION_DIGIT)
        {
            return "DIGIT";
        }
        if (option2 == DWOPTION_ENG)
        {
            return "DEFAULT";
        }
        if (option2 == DWOPTION_CHS)
        {
            return "CHS_COMMON";
        }
        if (option2 == DWOPTION_CHT)
        {
            return "CHT_COMMON";
        }
        if (option2 == DWOPTION_JPN)
        {
            return "JPN_COMMON";
        }
        if (option2 == DWOPTION_KOR)
        {
            return "KOR_COMMON";
        }
        if (option2 == DWOPTION_SYMB)
        {
            return "PUNCCHAR";
        }
        if (option2 == DWOPTION_RARE)
        {
            return "KANJI_RARE";
        }

        return "DEFAULT";
    }

    /// <summary>
    /// Null or empty text returns def. Otherwise TryParse writes 0 into ret when it fails, so " 5 "
    /// gives 5 but "abc" gives 0, not def.
    /// </summary>
    int Str2IntDef(ref String str, int def)
    {
        int ret = def;

        try
        {
            if (str == null)
                return ret;
            if (str.Length == 0)
                return ret;

            int.TryParse(str.Trim(), out ret);
            return ret;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }

        return ret;
    }

    /// <summary>
    /// textPos is a flat list of x,y pairs. A pair with exactly one -1 ends the current stroke, and
    /// (-1,-1) ends the input. For example, [10,10,20,20,-1,0,30,30,-1,-1,99,99] creates two
    /// strokes and skips 99,99. The method returns true only when at least one stroke was created.
    /// </summary>
    bool inputStrokes(ref short[] textPos)
    {
        try
        {
            // Delete any existing ink and recognition results.
            g_ic.Ink.DeleteStrokes(g_ic.Ink.Strokes);
            //清空Ink对象临时笔迹状态
            g_ic.Ink.DeleteStrokes(null);

            int stkCount = 0;

            ArrayList pos = new ArrayList();
            // The bound Length - 1 ignores a trailing unpaired value.
            for (int i = 0; i < textPos.Length - 1; i += 2)
            {
                int x = textPos[i];
                int y = textPos[i + 1];
                if (-1==x && -1==y)
                    break;
                if (-1==x || -1==y)
                {
                    if (pos.Count > 0)
                    {
                        stkCount++;
                        g_ic.Ink.CreateStroke((int[])(pos.ToArray(typeof(int))), null);
                    }
                    pos.Clear();
                }
                else
                {
                    pos.Add(x);
                    pos.Add(y);
                }
            } // end for i

            // The last stroke needs no terminator; points still pending after the loop become a
            // stroke here.
            if (pos.Count > 0)
            {
                stkCount++;
                g_ic.Ink.CreateStroke((int[])(pos.ToArray(typeof(int))), null);
                pos.Clear();
            }

            pos = null;

            return stkCount > 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("InputStrokes err = " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds one rectangle per character of the alternate's string from the strokes mapped to that
    /// one-character range, so list index i matches character i.
    /// </summary>
    List<InkRectangle> genBoundingBox(IInkRecognitionAlternate alt)
    {
        String str = alt.String;
        List<InkRectangle> list = new List<InkRectangle>();
        for (int i = 0; i < str.Length; i++)
        {
            int start = i;
            int length = 1;
            InkRectangle r = alt.GetStrokesFromTextRange(ref start, ref length).GetBoundingBox(InkBoundingBoxMode.IBBM_Default);
            list.Add(r);
        }

        return list;
    }

    /// <summary>
    /// Produces text for a JSON string literal; control characters other than newline and tab are
    /// copied unchanged.
    /// </summary>
    string Addslashes(ref string str)
    {
        StringBuilder sb = new StringBuilder(str.Length + 3);
        for (int i = 0; i < str.Length; i++)
        {
            if (str[i] == '\\' || str[i] == '"')
            {
                // A backslash or quote gets a backslash in front of it; newline and tab become
                // the escape sequences \n and \t.
                sb.Append("\\");
            }
            else if (str[i] == '\n')
            {
                // The continue skips the final Append, so the raw newline is not emitted as well.
                sb.Append("\\n");
                continue;
            }
            else if (str[i] == '\t')
            {
                sb.Append("\\t");
                continue;
            }
            // Backslash and quote fall through to here, so the original character follows the
            // backslash inserted above.
            sb.Append(str[i]);
        }

        string s = sb.ToString();
        sb = null;
        return s;
    }

    /// <summary>
    /// Appends candidates to g_results without clearing it first, so the caller must reset it.
    /// Returns true whenever any candidate is present, even after an exception.
    /// </summary>
    bool doRecog(ref short[] textPos, int option, int returnCount, bool bRect)
    {

        if (textPos.Length % 2 != 0)
        {
            g_errorMsg = "笔迹参数不正确！";
            return false;
        }

        // At least eight values are required, counting separator pairs, meaning four x,y pairs.
        if (textPos.Length < 2 * 4)
        {
            g_errorMsg = "笔迹点数太少，请检查！";
            return false;
        }

        if (!inputStrokes(ref textPos))
        {
            g_errorMsg = "笔迹数据为空！";
            return false;
        }

        try
        {
            //Recognize the strokes.
            InkRecognizerContext reccontext = g_regs.GetDefaultRecognizer(getLcidByOption(option)).CreateRecognizerContext();
            reccontext.RecognitionFlags = getFlagByOption(option);//识别选项
            reccontext.Factoid = getFactoidByOption(option);//识别类型
            reccontext.Strokes = null;
            reccontext.Strokes = g_ic.Ink.Strokes;
            InkRecognitionStatus status = InkRecognitionStatus.IRS_NoError;
            IInkRecognitionResult result = reccontext.Recognize(ref status);//识别结果

            if (status == InkRecognitionStatus.IRS_NoError)
            {
                int count = 0;
                // Asks for alternates over the whole stroke selection, capped at ten.
                foreach (IInkRecognitionAlternate alt in result.AlternatesFromSelection(0, -1, 10))
                {
                    //Construct the results output.
                    String subText = getCandAndCorrect(alt);
                    // Bounding boxes are taken only from the top alternate, and only when bRect
                    // asks for them. Any previous list is released first.
                    if (count == 0 && bRect)
                    {
                        if (g_boxs != null)
                        {
                            g_boxs.Clear();
                            g_boxs = null;
                        }
                        g_boxs = genBoundingBox(alt);
                    }
                    g_results.Add(subText);
                    // The loop runs up to max(returnCount, 10) alternates, and the API already
                    // caps them at ten. With returnCount 3, up to ten are collected and the loop
                    // below trims the list to 3; with returnCount 20, at most ten come back.
                    if (++count >= Math.Max(returnCount, 10))
                        break;//候选数；
                }
                
                // Removes the element at index returnCount repeatedly until exactly returnCount
                // items remain.
                for(; g_results.Count > returnCount; )
                    g_results.RemoveAt(returnCount);

            }
            else
                g_errorMsg = "无结果！";

            // Cleanup clears the collector's ink and the context's strokes, then ends input, so
            // the next call starts with empty ink.
            result = null;
            //Delete the ink and recognition results.
            g_ic.Ink.DeleteStrokes(g_ic.Ink.Strokes);
            g_ic.Ink.DeleteStrokes(reccontext.Strokes);
            g_ic.Ink.DeleteStrokes(null); //clean temp static data
            //for InkRecognizerContext to delete its own strokes, you need to do reccontext.set_Strokes(null)
            reccontext.Strokes = null;
            // Signals the context that no further strokes will be added.
            reccontext.EndInkInput();
            reccontext = null;
        }
        catch (Exception e)
        {
            // Candidates added before the exception stay in g_results, and the reply can carry
            // both candidates and this error.
            g_errorMsg = "引擎发生异常: " + e.Message;
        }

        return g_results.Count > 0;
    }

    //汉、女、子    硅、白、反  欺、讠、只
    string getCandAndCorrect(IInkRecognitionAlternate alt)
    {
        //检测是否需要强制改写
        if (alt.String.Length == 2)
        {
            //检测重叠两个汉字的外接矩形是否有重复区域
            List<InkRectangle> tmpBoxs = genBoundingBox(alt);
            // A two-character alternate whose first box's right edge reaches the second box's left
            // edge is checked against three fixed pairs. A matching pair is replaced by a single
            // combined character. For example, with w1.Right 500 and w2.Left 480, "女子" becomes
            // "好".
            InkRectangle w1 = tmpBoxs[0];
            InkRectangle w2 = tmpBoxs[1];
            //如果后一个字的左坐标小于前一个字的右坐标，则认为存在重叠区域
            if (w1.Right >= w2.Left)
            {
                tmpBoxs.Clear();
                tmpBoxs = null;
                //强制修正
                if (alt.String.Equals("白反"))
                {
                    return "皈";
                }
                else if (alt.String.Equals("女子"))
                {
                    return "好";
                }
                else if (alt.String.Equals("讠只"))
                {
                    return "识";
                }
            }
            else
            {
                tmpBoxs.Clear();
                tmpBoxs = null;
            }
            
        }
        // Boxes in doRecog come from the alternate, not this string, so a replaced candidate still
        // reports two boxes.
        return alt.String;
    }

    /// <summary>
    /// Splits on commas after trimming whitespace and the outer commas. Any field that does not
    /// parse as a short makes the whole result null; for example, "1,2,,3" fails on its empty
    /// field. A null result reaches hwRecognize_Prv as "no sk data!".
    /// </summary>
    short[] String2Strokes(ref String str)
    {
        if (str == null)
            return null;
        try
        {
            String tmpData = str.Trim();
            if (tmpData.Length == 0)
                return null;
            tmpData = tmpData.TrimStart(',');
            tmpData = tmpData.TrimEnd(',');
            if (tmpData.Length == 0)
                return null;
            String[] fields = Regex.Split(tmpData, ",");
            if (fields.Length == 0)
                return null;
            short[] Arrayret = new short[fields.Length];
            int j = 0;
            foreach (String field in fields)
            {
                short num = 0;
                if (short.TryParse(field.Trim(), out num) == true)
                    Arrayret[j++] = num;
                else
                {
                    Arrayret = null;
                    return null;
                }
            }
            return Arrayret;
        }
        catch (Exception e)
        {
            Console.WriteLine("String2Strokes err = " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Matching is case-insensitive, and an unknown code gives 0, the same as null or empty. Only
    /// one low-nibble value is ever set.
    /// </summary>
    int getOptionByLang(ref String str)
    {
        if (str == null)
            return DWOPTION_DEFAULT;
        if (str.Length == 0)
            return DWOPTION_DEFAULT;
        string str1 = str.ToLower();
        int optionret = 0;
        if (str1.Equals("number"))
            optionret |= DWOPTION_NUMBER;
        else if (str1.Equals("digit"))
            optionret |= DWOPTION_DIGIT;
        else if (str1.Equals("symb"))
            optionret |= DWOPTION_SYMB;
        else if (str1.Equals("zh"))
            optionret |= DWOPTION_CHS;
        else if (str1.Equals("cn"))
            optionret |= DWOPTION_CHS;
        else if (str1.Equals("zh-cn"))
            optionret |= DWOPTION_CHS;
        else if (str1.Equals("tw"))
            optionret |= DWOPTION_CHT;
        else if (str1.Equals("big5"))
            optionret |= DWOPTION_CHT;
        else if (str1.Equals("zh-tw"))
            optionret |= DWOPTION_CHT;
        else if (str1.Equals("rare"))
            optionret |= DWOPTION_RARE;
        else if (str1.Equals("jp"))
            optionret |= DWOPTION_JPN;
        else if (str1.Equals("ko"))
            optionret |= DWOPTION_KOR;
        else if (str1.Equals("en"))
            optionret |= DWOPTION_ENG;
        return optionret;
    }

    /// <summary>
    /// Returns ONECHAR only for the exact text "0"; null or empty text returns 1, and any other
    /// text returns 0.
    /// </summary>
    int getOptionByMulti(ref String str)
    {
        if (str == null)
            return 1;
        if (str.Length == 0)
            return 1;

        int optionret = 0;
        if (str.Equals("0"))
            optionret |= DWOPTION_ONECHAR;
        return optionret;
    }

    /// <summary>
    /// Routes the message through outResult, so errors use the current JSON or text mode.
    /// </summary>
    string outError(String error)
    {
        Console.WriteLine("Error = "+error);
        g_errorMsg = error;
        return outResult();
    }

    /// <summary>
    /// In JSON mode, code is 0 when candidates exist and -1 otherwise. "error" is always written,
    /// while "cands" and "boxs" appear only when non-empty, each followed by a comma only if
    /// another member follows. One candidate and no boxes gives code 0, error "" and cands ["好"].
    /// In text mode a non-empty error wins over candidates; otherwise candidates are tab-joined,
    /// and with neither an empty string is returned.
    /// </summary>
    string outResult()
    {
        if (g_bJson)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("{\r\n");

            int code = g_results.Count > 0 ? 0 : -1;

            sb.Append("\t\"code\": ");
            sb.Append(code);
            sb.Append(",\r\n");

            sb.Append("\t\"error\": \"");
            sb.Append(Addslashes(ref g_errorMsg));
            if (g_results.Count > 0 || (null != g_boxs && g_boxs.Count > 0))
                sb.Append("\",\r\n");
            else
                sb.Append("\"\r\n");

            if (g_results.Count > 0)
            {
                sb.Append("\t\"cands\": [");
                for (int i = 0; i < g_results.Count; i++)
                {
                    String s = g_results[i];
                    if (i > 0)
                        sb.Append(",");
                    sb.Append("\"");
                    sb.Append(Addslashes(ref s));
                    sb.Append("\"");
                }
                if (null != g_boxs && g_boxs.Count > 0)
                    sb.Append("],\r\n");
                else
                    sb.Append("]\r\n");
            }

            if (null != g_boxs && g_boxs.Count > 0)
            {
                sb.Append("\t\"boxs\": [ ");
                for (int i = 0; i < g_boxs.Count; i++)
                {
                    InkRectangle r = g_boxs[i];
                    if (i > 0)
                        sb.Append(",");
                    sb.Append("[");
                    sb.Append(r.Left);
                    sb.Append(",");
                    sb.Append(r.Top);
                    sb.Append(",");
                    sb.Append(r.Right);
                    sb.Append(",");
                    sb.Append(r.Bottom);
                    sb.Append("]");
                }
                sb.Append(" ]\r\n");
            }
            
            sb.Append("}\r\n");

            String json = sb.ToString();
            sb = null;
            return json;
        }
        else
        {
            if (g_errorMsg != null && g_errorMsg.Length > 0)
                return "error = " + g_errorMsg;
            if (g_results.Count > 0)
            {
                // The capacity is only an estimate based on the first candidate's length;
                // StringBuilder grows beyond it as needed.
                StringBuilder sb = new StringBuilder(g_results.Count * (g_results[0].Length + 1));
                foreach (String str in g_results)
                {
                    sb.Append(str);
                    sb.Append("\t");
                }
                string ret = sb.ToString().Trim();
                sb = null;
                return ret;
            }
        }

        return "";
    }

    public void setOutJson(bool isJaon)
    {
        g_bJson = isJaon;
    }

    public void setOutRect(bool isOpen)
    {
        g_bRect = isOpen;
    }

    /// <summary>
    /// Reply state is reset before any validation, so an early error never carries a previous
    /// call's candidates or boxes. WORDLIST is always set, and multi 0 adds ONECHAR: "zh" with
    /// multi 0 gives 0x40 | 0x04 | 0x10 = 0x54. Only a count of zero is rejected. doRecog's return
    /// value is ignored, and outResult decides the reply from the fields it filled.
    /// </summary>
    string hwRecognize_Prv(ref short[] sks, ref string szLang, int multi, int count, bool bJson, bool bRect)
    {
        if (!g_bInited) return outError("Not initialized, or initialization failed!");

        int option = DWOPTION_WORDLIST;
        g_errorMsg = "";
        g_results.Clear();
        if (g_boxs != null)
        {
            g_boxs.Clear();
            g_boxs = null;
        }
        setOutJson(bJson);
        setOutRect(bRect);
        try
        {
            option |= getOptionByLang(ref szLang);
            option |= 0 == multi ? DWOPTION_ONECHAR : 0;
        }
        catch (Exception e)
        {
            return outError(e.Message);
        }

        if (0 == count)
        {
            return outError("Count cannot be zero!");
        }

        if (null == sks || sks.Length == 0)
        {
            return outError("no sk data!");
        }

        doRecog(ref sks, option, count, g_bRect);
        return outResult();
    }

    /// <summary>
    /// On every 1000th call it forces a collection and, on Windows NT, passes -1,-1 to
    /// SetProcessWorkingSetSize, which asks the OS to trim the process working set.
    /// </summary>
    private void autoClearMemory()
    {
        g_count++;
        if (0 == g_count % 1000)
        {
            GC.Collect();
            GC.SuppressFinalize(this);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                HandwritingRecognizer.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
    }

    // Entry for script clients, which pass every argument as text.
    public string hwRecognize(string sks, string szLang, string multi, string count)
    {
        // A blank multi defaults to 1, keeping multi-character mode, and a blank count defaults to
        // 10.
        return hwRecognize2(String2Strokes(ref sks), szLang, Str2IntDef(ref multi, 1), Str2IntDef(ref count, 10));
    }

    public string hwRecognize2(short[] sks, string szLang, int multi, int count)
    {
        // The init check precedes WaitOne because g_mutex is still null when construction failed
        // before creating it.
        if (!g_bInited) return outError("Not initialized, or initialization failed!");

        // Holding the mutex across the counter, the reset, the recognition and the formatting
        // keeps concurrent calls from mixing the shared ink and reply fields.
        g_mutex.WaitOne(); 
        autoClearMemory();
        string ret = hwRecognize_Prv(ref sks, ref szLang, multi, count, g_bJson, g_bRect);
        if (null != g_errorMsg && g_errorMsg.Length > 0)
        {
            System.Console.WriteLine("The following data will be wrong:");
            // sks is null when String2Strokes rejected the text, so an empty array is logged
            // instead.
            System.Console.WriteLine(string.Join(",", sks ?? new short[0]));
            System.Console.WriteLine("The above data will be wrong.");
        }
        g_mutex.ReleaseMutex();
        return ret;
    }
}
