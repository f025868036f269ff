namespace ModbusDatalogger.Server.Helpers;

/// <summary>Product branding the reports fall back on when the report settings leave a field blank.</summary>
public static class TorroriaBrand
{
    /// <summary>Footer of a PDF report whose settings carry no footer text (the client previews the same).</summary>
    public const string DefaultReportFooter = "Torroria SENTRIQ";
}
