using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ModbusDatalogger.Server.Historian;

/// <summary>
/// Writes an archive as gzip CSV plus a <c>.sha256</c> manifest (sha256sum format) beside it.
/// The caller streams the rows through the <c>write</c> callback it is handed.
/// </summary>
public static class HistorianArchiveWriter
{
    public static async Task<(string Path, long Rows, string Sha256)> WriteAsync(string dir, string file,
        string header, Func<Func<string, Task>, Task> rows)
    {
        Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, file);
        long count = 0;
        await using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        await using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
        await using (var w = new StreamWriter(gz, new UTF8Encoding(false)))
        {
            await w.WriteLineAsync(header);
            await rows(async line => { await w.WriteLineAsync(line); count++; });
        }
        string sha;
        await using (var fs = File.OpenRead(path))
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs));
        await File.WriteAllTextAsync(path + ".sha256", $"{sha}  {file}\n");
        return (path, count, sha);
    }

    /// <summary>One CSV field, quoted when it holds a comma, quote or line break.</summary>
    public static string Csv(string value)
        => value.IndexOfAny([',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
