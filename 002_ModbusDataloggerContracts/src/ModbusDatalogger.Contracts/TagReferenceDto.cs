namespace ModbusDatalogger.Contracts;

/// <summary>One place that uses a tag by name (an alarm rule, a screen, a script...).</summary>
public class TagReferenceDto
{
    public string Kind   { get; set; } = "";
    public int?   Id     { get; set; }
    public string Name   { get; set; } = "";
    public string Detail { get; set; } = "";
}
