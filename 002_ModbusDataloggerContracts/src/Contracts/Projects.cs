namespace ModbusDatalogger.Contracts;

// One row of the project list (create / open / delete).
public class ProjectSummaryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime? LastOpenedUtc { get; set; }
    public bool IsActive { get; set; }
    public int Devices { get; set; }
    public int Tags { get; set; }
    public int Screens { get; set; }
    public int AlarmRules { get; set; }
    public long SizeBytes { get; set; }
}

public class ProjectListDto
{
    public List<ProjectSummaryDto> Projects { get; set; } = new();
    public string? ActiveProjectId { get; set; }
}

// The currently active project.
public class ActiveProjectDto
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public DateTime StartedUtc { get; set; }
}

public class CreateProjectRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    // Optional: the project to copy from. Empty = a clean project.
    public string? CopyFromId { get; set; }
    // Open the new project as soon as it's created.
    public bool Open { get; set; } = true;
}

public class UpdateProjectRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public class OpenProjectResult
{
    public bool Restarting { get; set; }
    public string ProjectId { get; set; } = "";
}
