/*
 * Declares data holders for historian results: aggregate rows per tag and time bucket, per-tag
 * first and last timestamps with counts, and one mutable overall summary.
 */
namespace ModbusDatalogger.Server.Historian;

public readonly record struct BucketRow(
    int    TagId,
    long   BucketTs,
    double Avg,
    double Min,
    double Max,
    double Sum,
    long   Count);

public readonly record struct TagStat(
    int  TagId,
    long FirstTs,
    long LastTs,
    long Count);

public sealed class HistorianSummary
{
    public long      TotalRows   { get; set; }
    public long      TagsWithData { get; set; }
    /// <summary>
    /// Oldest and Newest are nullable, so a summary can leave its time range unset.
    /// </summary>
    public DateTime? Oldest      { get; set; }
    public DateTime? Newest      { get; set; }
    public long      FileBytes   { get; set; }
    public long      UsedBytes   { get; set; }
}
