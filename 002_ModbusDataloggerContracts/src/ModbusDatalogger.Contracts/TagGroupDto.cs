namespace ModbusDatalogger.Contracts;

/// <summary>
/// A named folder of tags within a device; folders nest through ParentId.
/// A tag with no GroupId lives directly under its device.
/// </summary>
public class TagGroupDto
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }

    /// <summary>Tags directly in this folder.</summary>
    public int TagCount { get; set; }
}
