// Recognizes the strokes of its first argument and prints the reply:
// dotnet run --project example -- "<x,y,...>" <language> <multi> <count> [json] [rect]
using System;

HandwritingRecognizer recognizer = new HandwritingRecognizer();
if (Array.IndexOf(args, "json") >= 0)
    recognizer.setOutJson(true);
if (Array.IndexOf(args, "rect") >= 0)
    recognizer.setOutRect(true);
Console.WriteLine(recognizer.hwRecognize(args[0], args[1], args[2], args[3]));
