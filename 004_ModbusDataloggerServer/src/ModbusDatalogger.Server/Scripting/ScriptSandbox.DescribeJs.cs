using Jint.Runtime;

namespace ModbusDatalogger.Server.Scripting;

public static partial class ScriptSandbox
{
    /// <summary>
    /// A script error as one line: its text, placed at the innermost frame in the user's own
    /// code or a library ("Line 3, column 5: …"); frames in the bootstrap are skipped. On line 1
    /// of the script body the column is corrected by the wrapper prefix.
    /// </summary>
    static string DescribeJs(JavaScriptException je)
    {
        var text = ErrorText(je);
        foreach (System.Text.RegularExpressions.Match m in FrameRx.Matches(je.JavaScriptStackTrace ?? ""))
        {
            var source = m.Groups[1].Value;
            if (!IsUserSource(source)) continue;
            int line = int.Parse(m.Groups[2].Value), column = int.Parse(m.Groups[3].Value);
            if (source == UserSource && line == 1) column = Math.Max(1, column - WrapperPrefix.Length);
            return source == UserSource
                ? $"Line {line}, column {column}: {text}"
                : $"Line {line}, column {column} of {source}: {text}";
        }
        return text;
    }
}
