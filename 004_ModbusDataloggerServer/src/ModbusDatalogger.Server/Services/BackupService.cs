namespace ModbusDatalogger.Server.Services;

public class BackupFileDto
{
    public string FileName { get; set; } = "";
    public double SizeMb { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string Sha256 { get; set; } = "";
    public bool ChecksumOk { get; set; }
}
