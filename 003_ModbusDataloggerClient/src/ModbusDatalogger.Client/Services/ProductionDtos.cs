/*
 * Master data and report rows for production tracking: downtime reasons, products with their ideal
 * rate, Pareto rows of lost time, electronic signatures, recipe parameters, checklist items and
 * the alarms listed in a shift. They are plain data carriers with defaults.
 */
namespace ModbusDatalogger.Client.Services;

public class DowntimeReason
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Unclassified reasons fall into "Other".
    /// </summary>
    public string Category { get; set; } = "Other";
    public bool IsPlanned { get; set; }
    public string Color { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// SortOrder sets the list order, not Id.
    /// </summary>
    public int SortOrder { get; set; }
}

public class ProductDef
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";
    /// <summary>
    /// The rate is per minute. The defaults of 60 and "pcs" mean 60 pieces a minute, which is 3,600
    /// an hour.
    /// </summary>
    public double IdealRatePerMin { get; set; } = 60;
    public string Unit { get; set; } = "pcs";
    public bool Enabled { get; set; } = true;
}

public class ParetoItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsPlanned { get; set; }
    /// <summary>
    /// Minutes is the total time lost and Count is the number of stops, so 90 minutes over 3 stops
    /// is an average of 30.
    /// </summary>
    public double Minutes { get; set; }
    public int Count { get; set; }
    public string Color { get; set; } = "";
}

public class SignatureInfo
{
    public string Meaning { get; set; } = "";
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public DateTime SignedAtUtc { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// RecordHash goes with the signature, so it can be checked against the record it signed.
    /// </summary>
    public string RecordHash { get; set; } = "";
}

public class RecipeParameterDto
{
    public string Tag { get; set; } = "";
    public double Value { get; set; }
    public string Unit { get; set; } = "";
    public string Description { get; set; } = "";
    public string Note { get; set; } = "";
}

public class ChecklistItemDto
{
    public string Item { get; set; } = "";
    /// <summary>
    /// State and Comment are free strings, and the code here fixes no set of states.
    /// </summary>
    public string State { get; set; } = "";
    public string Comment { get; set; } = "";
}

public class ShiftAlarmDto
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string RuleName { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Message { get; set; } = "";
}
