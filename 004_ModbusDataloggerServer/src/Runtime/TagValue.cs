using System;
using ModbusDatalogger.Contracts;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>Unveränderlicher Wert eines Tags samt Zeitstempel, Quality und Sequenz.</summary>
public sealed record TagValue(double Value, string Text, DateTime Timestamp, byte Quality, long Seq)
{
    public bool IsGood => Quality == 0xC0;
    public string QualityText => LiveQuality.ToText(Quality);
}
