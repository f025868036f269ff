/*
 * Exposes recipe listing, editing, approval, preview, download and change reporting over HTTP,
 * handing data work to RecipeService and electronic signatures to IESignatureService. Write
 * handlers build the acting user from the request's claims and connection, so audit details travel
 * with each change. Approval is a three-step sequence: the service stages the version and returns
 * a hash, that hash is signed, and the same hash is passed back to complete the approval.
 * Downloads need the signer to re-verify before the service runs, and any download record that
 * comes back is then signed against a hash of its results. Apart from Get's 404, outcomes are
 * reported as 200 responses whose Success flag carries any failure.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers
{
    /// <summary>
    /// Recipe compare &amp; download. Version approvals and downloads are
    /// electronically signed with re-authentication.
    /// </summary>
    [ApiController]
    [Route("api/recipes")]
    [Authorize]
    [RequireFeature(ModbusDatalogger.Licensing.Feature.Oee)]
    public class RecipesController : ControllerBase
    {
        private readonly RecipeService _recipes;
        private readonly IESignatureService _esign;

        public RecipesController(RecipeService recipes, IESignatureService esign)
        {
            _recipes = recipes;
            _esign = esign;
        }

        /// <summary>
        /// Missing claims fall back to an empty user id and the name "Unknown"; the remote address
        /// is null when the connection has none.
        /// </summary>
        private RecipeService.Actor Actor => new(
            User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "",
            User.Identity?.Name ?? "Unknown",
            HttpContext.Connection.RemoteIpAddress?.ToString());

        [HttpGet]
        [RuntimeOperation]
        public async Task<ActionResult<ApiResponse<List<RecipeDto>>>> List([FromQuery] bool archived = false)
            => Ok(ApiResponse<List<RecipeDto>>.Ok(await _recipes.ListAsync(archived), "Success"));

        [HttpGet("{id:int}")]
        [RuntimeOperation]
        public async Task<ActionResult<ApiResponse<RecipeDto>>> Get(int id)
        {
            var r = await _recipes.GetAsync(id);
            // A missing recipe is the only case in this controller that returns a non-200 status.
            return r == null
                ? NotFound(ApiResponse<RecipeDto>.Fail("Recipe not found."))
                : Ok(ApiResponse<RecipeDto>.Ok(r, "Success"));
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse<RecipeDto>>> Create([FromBody] RecipeDto dto)
        {
            var (ok, msg, result) = await _recipes.CreateAsync(dto, Actor);
            // The null-forgiving operator assumes the service fills result whenever ok is true.
            return Ok(ok ? ApiResponse<RecipeDto>.Ok(result!, msg) : ApiResponse<RecipeDto>.Fail(msg));
        }

        [HttpPut("{id:int}")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse>> Update(int id, [FromBody] RecipeDto dto)
        {
            var (ok, msg) = await _recipes.UpdateHeaderAsync(id, dto, Actor);
            return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
        }

        [HttpPut("{id:int}/draft")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse>> SaveDraft(int id, [FromBody] RecipeDraftRequest req)
        {
            var (ok, msg) = await _recipes.SaveDraftAsync(id, req, Actor);
            return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
        }

        [HttpDelete("{id:int}/draft")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse>> DiscardDraft(int id)
        {
            var (ok, msg) = await _recipes.DiscardDraftAsync(id, Actor);
            return Ok(ok ? ApiResponse.Ok(msg) : ApiResponse.Fail(msg));
        }

        [HttpPost("{id:int}/versions/{version:int}/approve")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<ApiResponse>> Approve(int id, int version)
        {
            // A failed staging returns before any signature is requested, so nothing is signed for
            // a version that cannot be approved.
            var (staged, msg, hash) = await _recipes.PrepareApprovalAsync(id, version);
            if (!staged) return Ok(ApiResponse.Fail(msg));

            // The hash from staging is what gets signed, keyed as "id:vN", for example "7:v3" for
            // recipe 7, version 3.
            var (signed, _, signErr) = await _esign.SignAsync(
                HttpContext, "RecipeVersion", $"{id}:v{version}", "Approved", hash, always: true);
            // If signing fails, CompleteApprovalAsync is never called, so the approval is not
            // completed.
            if (!signed) return Ok(ApiResponse.Fail(signErr ?? "The signature was not applied."));

            // The hash that was just signed is handed to the completion step along with the actor.
            var (ok, result) = await _recipes.CompleteApprovalAsync(id, version, hash, Actor);
            return Ok(ok ? ApiResponse.Ok(result) : ApiResponse.Fail(result));
        }

        [HttpGet("{id:int}/versions/{version:int}/preview")]
        [RuntimeOperation]
        public async Task<ActionResult<ApiResponse<List<RecipePreviewRow>>>> Preview(int id, int version)
        {
            var (ok, msg, rows) = await _recipes.PreviewAsync(id, version);
            return Ok(ok ? ApiResponse<List<RecipePreviewRow>>.Ok(rows!, msg) : ApiResponse<List<RecipePreviewRow>>.Fail(msg));
        }

        [HttpPost("{id:int}/versions/{version:int}/download")]
        [Authorize(Roles = "Admin,Operator")]
        [RuntimeOperation]
        public async Task<ActionResult<ApiResponse<RecipeDownloadDto>>> Download(int id, int version, CancellationToken ct)
        {
            // Re-authentication is checked before the service is called, so an unverified request
            // never starts a download.
            var (verified, verifyErr) = await _esign.VerifySignerAsync(HttpContext);
            if (!verified)
                return Ok(ApiResponse<RecipeDownloadDto>.Fail(verifyErr ?? "Electronic signature required."));
            // A missing or whitespace-only X-ESign-Reason header is passed on as null rather than
            // as an empty string.
            var reason = HttpContext.Request.Headers["X-ESign-Reason"].ToString();
            var (ok, msg, result) = await _recipes.DownloadAsync(
                id, version, Actor,
                string.IsNullOrWhiteSpace(reason) ? null : reason, ct);

            // The download record is signed whenever the service returns one, even when ok is
            // false. The hash covers the recipe id, the version and the JSON form of
            // result.Results, and the record's Id names the signed object.
            if (result != null)
            {
                await _esign.SignAsync(HttpContext, "RecipeDownload", result.Id.ToString(), "Performed",
                    RecipeService.Hash(id, version, System.Text.Json.JsonSerializer.Serialize(result.Results)), always: true);
            }

            // On failure, any partial result is still returned in Data alongside the message.
            return Ok(ok ? ApiResponse<RecipeDownloadDto>.Ok(result!, msg) : new ApiResponse<RecipeDownloadDto> { Success = false, Message = msg, Data = result });
        }

        [HttpGet("downloads")]
        [RuntimeOperation]
        public async Task<ActionResult<ApiResponse<List<RecipeDownloadDto>>>> Downloads([FromQuery] int? recipeId, [FromQuery] int take = 50)
            => Ok(ApiResponse<List<RecipeDownloadDto>>.Ok(await _recipes.DownloadsAsync(recipeId, take), "Success"));

        [HttpGet("report")]
        [RuntimeOperation]
        public async Task<ActionResult<ApiResponse<List<RecipeChangeEvent>>>> Report([FromQuery] DateTime from, [FromQuery] DateTime to)
            => Ok(ApiResponse<List<RecipeChangeEvent>>.Ok(await _recipes.ChangeReportAsync(from.ToUniversalTime(), to.ToUniversalTime()), "Success"));

        [HttpGet("report/pdf")]
        [RuntimeOperation]
        public async Task<IActionResult> ReportPdf([FromQuery] DateTime from, [FromQuery] DateTime to,
            [FromServices] IReportSettingsService branding)
        {
            // The bounds are converted once, so the query and the generator receive the same UTC
            // range.
            var f = from.ToUniversalTime();
            var t = to.ToUniversalTime();
            var events = await _recipes.ChangeReportAsync(f, t);
            var bytes = Server.Helpers.RecipeReportGenerator.ChangeReport(events, f, t,
                await branding.GetAsync(), User.Identity?.Name ?? "");
            // The file name stamps the server's local time in yyyyMMdd_HHmm form, independent of
            // the requested range.
            return File(bytes, "application/pdf", $"recipe-changes_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
        }
    }
}
