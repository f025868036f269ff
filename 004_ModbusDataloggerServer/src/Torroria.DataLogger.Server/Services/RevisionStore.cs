using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Save history for screens, 3D scenes and script documents. After every save the
/// object is stored as a JSON snapshot; the most recent
/// <see cref="KeepPerDocument"/> per object are kept, older ones are pruned.
/// </summary>
public static class RevisionStore
{
    public const int KeepPerDocument = 30;

    public const string Screen = "screen";
    public const string Scene = "scene";
    public const string ScriptDoc = "script";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool IsDocType(string docType) =>
        docType == Screen || docType == Scene || docType == ScriptDoc;

    /// <summary>
    /// Records a snapshot for this object and prunes older revisions. Does not
    /// call SaveChangesAsync itself; the context is saved with the object's own
    /// save so the record and its snapshot land in one commit.
    /// </summary>
    public static async Task AddAsync(AppDbContext db, string docType, int docId,
        string name, string json, string savedBy)
    {
        var older = await db.DocumentRevisions
            .Where(r => r.DocType == docType && r.DocId == docId)
            .OrderByDescending(r => r.Id)
            .Skip(KeepPerDocument - 1)       // room for the one being added
            .ToListAsync();

        db.DocumentRevisions.RemoveRange(older);

        db.DocumentRevisions.Add(new DocumentRevision
        {
            DocType = docType,
            DocId = docId,
            Name = name.Length > 200 ? name[..200] : name,
            Json = json,
            SavedBy = savedBy.Length > 100 ? savedBy[..100] : savedBy,
            SavedAt = DateTime.UtcNow
        });
    }
}
