/*
 * Returns stored revision history for screen, scene and script documents from the
 * DocumentRevisions set, either as a newest-first summary list or as one revision with its full
 * JSON. Beyond the Admin or Operator role, GateAsync checks each request against the license
 * feature tied to the document type. Each action opens its own database context from the factory
 * and reads without change tracking.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers;

/// <summary>
/// Read-only retrieval of document revision history.
/// </summary>
[ApiController]
[Route("api/revisions")]
[Authorize(Roles = "Admin,Operator")]
public class RevisionsController : ControllerBase
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly Server.Licensing.IFeatureGate _features;

    public RevisionsController(IDbContextFactory<AppDbContext> dbFactory, Server.Licensing.IFeatureGate features)
    {
        _dbFactory = dbFactory;
        _features = features;
    }

    /// <summary>Revision history for a document, newest first.</summary>
    [HttpGet("{docType}/{docId:int}")]
    public async Task<ActionResult<ApiResponse<List<RevisionSummaryDto>>>> List(string docType, int docId)
    {
        // Normalizing lets " Scene " match "scene" and turns a null into an empty string that
        // fails the type check, which runs before licensing, so an unknown type gets 400.
        docType = (docType ?? "").Trim().ToLowerInvariant();
        if (!RevisionStore.IsDocType(docType))
        {
            return BadRequest(ApiResponse<List<RevisionSummaryDto>>.Fail("docType must be screen, scene or script."));
        }
        if (await GateAsync(docType) is { } gate)
        {
            return gate;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Ordering is by Id rather than SavedAt, and Size is the JSON's length in characters, so
        // no document bodies are sent. An unknown docId yields an empty list, not 404.
        var list = await db.DocumentRevisions.AsNoTracking()
            .Where(r => r.DocType == docType && r.DocId == docId)
            .OrderByDescending(r => r.Id)
            .Select(r => new RevisionSummaryDto
            {
                Id = r.Id,
                Name = r.Name,
                SavedAt = r.SavedAt,
                SavedBy = r.SavedBy,
                Size = r.Json.Length,
            })
            .ToListAsync();
        return Ok(ApiResponse<List<RevisionSummaryDto>>.Ok(list));
    }

    /// <summary>One revision, including its full JSON, for diff or restore.</summary>
    [HttpGet("item/{id:int}")]
    public async Task<ActionResult<ApiResponse<RevisionDto>>> Get(int id)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The row must be loaded before gating because only the row tells which feature applies,
        // so a missing id returns 404 whatever the license state.
        var rev = await db.DocumentRevisions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (rev is null)
        {
            return NotFound(ApiResponse<RevisionDto>.Fail("Revision not found"));
        }
        if (await GateAsync(rev.DocType) is { } r)
        {
            return r;
        }
        return Ok(ApiResponse<RevisionDto>.Ok(new RevisionDto
        {
            Id = rev.Id,
            DocType = rev.DocType,
            DocId = rev.DocId,
            Name = rev.Name,
            Json = rev.Json,
            SavedAt = rev.SavedAt,
            SavedBy = rev.SavedBy,
        }));
    }

    /// <summary>
    /// Returns an <see cref="ActionResult"/> when the feature is not licensed. Scene
    /// revisions map to HMI Screens; script and screen revisions map to Advanced Logic.
    /// </summary>
    private async Task<Microsoft.AspNetCore.Mvc.ObjectResult?> GateAsync(string docType)
    {
        // Only the exact string "scene" maps to Hmi; every other value maps to Scripting. A null
        // return means licensed and lets the caller's pattern match fall through.
        var feature = docType == "scene"
            ? Feature.Hmi
            : Feature.Scripting;
        return await _features.IsEnabledAsync(feature)
            ? null
            : Server.Licensing.RequireFeatureAttribute.NotLicensed(feature);
    }
}
