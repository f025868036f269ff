using System;
using System.Collections.Generic;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Controllers;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// A complete, shareable description of one project — everything needed to
/// reproduce an installation on another machine.
/// </summary>
public class ProjectBundleDto
{
    /// <summary>Separate format id + version, so a project file is never
    /// mistaken for (or fed into) an ordinary settings backup, and the reader
    /// can refuse a shape it doesn't understand.</summary>
    public string Format { get; set; } = "torroria-sentriq-project";
    public int FormatVersion { get; set; } = 2;
    public string ProductVersion { get; set; } = "";

    public DateTime ExportedAtUtc { get; set; }
    public string ExportedBy { get; set; } = "";

    /// <summary>
    /// True when this file carries secrets — device credentials, integration
    /// passwords, certificate keys. The UI makes the user choose, because a
    /// project shared without them is incomplete, and one that has them is a
    /// file that must be treated like one.
    /// </summary>
    public bool IncludesSecrets { get; set; }

    public List<DeviceConfigDto> Connections { get; set; } = new();
    public List<DeviceExportDto> Devices { get; set; } = new();
    public List<HmiScreenDto> HmiScreens { get; set; } = new();
    public List<AlarmRuleDto> AlarmRules { get; set; } = new();
    public List<Scene3dDto> Scenes3d { get; set; } = new();
    public List<ProjectReportScheduleDto> ReportSchedules { get; set; } = new();
    public List<DowntimeReasonDto> DowntimeReasons { get; set; } = new();
    public List<ShiftDto> Shifts { get; set; } = new();
    public List<ProductDto> Products { get; set; } = new();
    public OeeSettings? Oee { get; set; }
    public List<ProjectScriptDto> Scripts { get; set; } = new();
}

/// <summary>
/// A report schedule, lifted out of AppSettings so it can travel. Kept as its
/// own DTO (rather than serialising the entity) because the stored row also
/// carries a LastRunUtc that is meaningless — and misleading — on another box.
/// </summary>
public class ProjectReportScheduleDto
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public string Frequency { get; set; } = "Daily";
    public int Hour { get; set; }
    public int WeekDay { get; set; }
    public string Format { get; set; } = "Pdf";
    public string Aggregation { get; set; } = "1h";
    public string AggregateFunction { get; set; } = "Avg";
    public int PeriodHours { get; set; } = 24;
    public string Recipients { get; set; } = "";
    public string? ConnectionName { get; set; }
}

public class ProjectImportOptions
{
    /// <summary>Overwrite items with the same name/key. Defaults to true — an
    /// import that fails on the first duplicate is unusable.</summary>
    public bool OverwriteExisting { get; set; } = true;

    /// <summary>
    /// Bring the imported connections back online. Defaults to FALSE: a
    /// project file published to colliding OPC UA endpoints with the same
    /// certificate would knock the running plant off the network. Starting
    /// communications is an act, not a side effect of importing a file.
    /// </summary>
    public bool ActivateConnections { get; set; } = false;
}

public class ProjectImportRequest
{
    public ProjectBundleDto Bundle { get; set; } = new();
    public ProjectImportOptions Options { get; set; } = new();
}
