using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ModbusDatalogger.Contracts;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Services;

namespace ModbusDatalogger.Server.Controllers
{
    /// <summary>
    /// Tag Editor CRUD endpoint.
    /// </summary>
    [ApiController]
    [Route("api/tags")]
    [Authorize]
    public class TagsController : ControllerBase
    {
        private readonly ITagService _tags;
        private readonly IESignatureService _esign;

        public TagsController(ITagService tags, IESignatureService esign)
        {
            _tags = tags;
            _esign = esign;
        }

        /// <summary>Query the tag list (paged, server-filtered, sortable).</summary>
        [HttpGet]
        public async Task<ActionResult<ApiResponse<TagPageDto>>> Query([FromQuery] TagQuery q)
        {
            var page = await _tags.QueryAsync(q);
            return Ok(ApiResponse<TagPageDto>.Ok(page));
        }

        [HttpGet("{id:int}")]
        public async Task<ActionResult<ApiResponse<TagDto>>> Get(int id)
        {
            var tag = await _tags.GetAsync(id);
            if (tag == null) return NotFound(ApiResponse<TagDto>.Fail("Tag not found."));
            return Ok(ApiResponse<TagDto>.Ok(tag));
        }

        /// <summary>Lookup by tag name.</summary>
        [HttpGet("by-name/{name}")]
        public async Task<ActionResult<ApiResponse<TagDto>>> GetByName(string name)
        {
            var tag = await _tags.GetByNameAsync(name);
            return tag == null
                ? NotFound(ApiResponse<TagDto>.Fail("Tag not found."))
                : Ok(ApiResponse<TagDto>.Ok(tag));
        }

        /// <summary>
        /// Editor catalog: tags + units/reference data in one response, for
        /// the client-side grid (loaded once, edited locally, sent back as a
        /// bulk). ETag-aware: send the last catalog.version back in
        /// If-None-Match and get a 304 if nothing changed, so a quick reopen
        /// reloads nothing.
        /// </summary>
        [HttpGet("catalog")]
        public async Task<ActionResult> Catalog()
        {
            var cat = await _tags.GetCatalogAsync();
            var etag = $"\"{cat.Version}\"";
            if (Request.Headers.IfNoneMatch.ToString() == etag)
                return StatusCode(304);
            Response.Headers.ETag = etag;
            return Ok(ApiResponse<TagCatalogDto>.Ok(cat));
        }

        /// <summary>What references this tag (alarms, other tags' formulas).</summary>
        [HttpGet("{id:int}/references")]
        public async Task<ActionResult<ApiResponse<List<TagReferenceDto>>>> References(int id)
            => Ok(ApiResponse<List<TagReferenceDto>>.Ok(await _tags.GetReferencesAsync(id)));

        // All writes go through the single bulk transaction, so a single
        // create/update/delete and a 500-tag grid save take exactly the same
        // path: server-recomputed derived columns, validation, an exact audit
        // trail and one e-signature.

        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public Task<ActionResult> Create([FromBody] TagDto dto)
            => RunBulk(new TagBulkRequest { Create = { dto } }, single: true);

        [HttpPut("{id:int}")]
        [Authorize(Roles = "Admin,Operator")]
        public Task<ActionResult> Update(int id, [FromBody] TagDto dto)
        {
            dto.Id = id;
            return RunBulk(new TagBulkRequest { Update = { dto } }, single: true);
        }

        [HttpDelete("{id:int}")]
        [Authorize(Roles = "Admin,Operator")]
        public Task<ActionResult> Delete(int id)
            => RunBulk(new TagBulkRequest { Delete = { id } }, single: true);

        /// <summary>
        /// Create/update/delete many tags in one server transaction. Validate
        /// first and save only if everything is valid; nothing is written on
        /// any error.
        ///
        /// An e-signature is required for a real save. The verified identity
        /// becomes the audit user.
        /// </summary>
        [HttpPost("bulk")]
        [Authorize(Roles = "Admin,Operator")]
        public Task<ActionResult> Bulk([FromBody] TagBulkRequest req)
            => RunBulk(req, single: false);

        /// <summary>
        /// Dry-run validation of a grid (no e-signature needed). The
        /// same checks a real save runs; the client uses this to flag rows
        /// before the save button.
        /// </summary>
        [HttpPost("validate")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult<ApiResponse<TagBulkResult>>> Validate([FromBody] TagBulkRequest req)
        {
            req.DryRun = true;
            var r = await _tags.BulkAsync(req, this.UserContext(null));
            return Ok(ApiResponse<TagBulkResult>.Ok(
                r, r.Errors.Count == 0 ? "Valid" : $"{r.Errors.Count} problem(s)"));
        }

        /// <summary>
        /// Bulk + single-row writes share this path. Bulk deletes (more than
        /// one id at once) need Admin.
        /// </summary>
        private async Task<ActionResult> RunBulk(TagBulkRequest req, bool single)
        {
            if (req.Delete.Count > 1 && !User.IsInRole("Admin"))
                return StatusCode(403, ApiResponse.Fail(
                    "Deleting several tags at once requires an Admin."));

            string username = null;
            if (!req.DryRun)
            {
                var (ok, name, err) = await _esign.VerifyAsync(HttpContext);
                if (!ok) return StatusCode(403, ApiResponse.Fail(err));
                username = name;
            }

            var result = await _tags.BulkAsync(req, this.UserContext(username));
            if (result.Errors.Count == 0)
                return Ok(ApiResponse<TagBulkResult>.Ok(result, Summary(result)));

            // Validation failed: nothing was saved. One clear message (the
            // first problem, the rest counted); the full per-row detail is
            // still in data.errors. 409 when it was a concurrency conflict on
            // a saved row, 403 when the plan would exceed the licensed tag
            // limit, 404 when single-row targeted a missing tag.
            int status;
            if (result.Errors.Any(e => e.Operation == "license")) status = 403;
            else if (result.Errors.Any(e => e.Message.Contains("changed by someone else"))) status = 409;
            else if (result.Errors.Any(e => e.Message == "Tag not found.")) status = single ? 404 : 400;
            else status = 400;
            var first = result.Errors[0];
            var msg = single
                ? first.Message
                : $"{result.Errors.Count} problem(s). Nothing was saved. First: {first.Name} {first.Message}".Trim();

            return StatusCode(status, new ApiResponse<TagBulkResult>
            {
                Success = false,
                Message = msg,
                Data = result
            });
        }

        private static string Summary(TagBulkResult r)
        {
            var parts = new List<string>();
            if (r.Created > 0) parts.Add($"{r.Created} created");
            if (r.Updated > 0) parts.Add($"{r.Updated} updated");
            if (r.Deleted > 0) parts.Add($"{r.Deleted} deleted");
            if (r.Unchanged > 0) parts.Add($"{r.Unchanged} unchanged");
            return parts.Count == 0 ? "No changes" : string.Join(", ", parts);
        }

        /// <summary>
        /// Download the tag table as CSV. Optional ?deviceId filters to one PLC.
        /// </summary>
        [HttpGet("export.csv")]
        public async Task<IActionResult> ExportCsv([FromQuery] int? deviceId)
        {
            var csv = await _tags.ExportCsvAsync(deviceId);
            // UTF-8 BOM so Excel opens the file with the right encoding.
            var bytes = System.Text.Encoding.UTF8.GetPreamble()
                .Concat(System.Text.Encoding.UTF8.GetBytes(csv)).ToArray();
            return File(bytes, "text/csv",
                $"tags{(deviceId.HasValue ? "-device" + deviceId : "")}-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        }

        /// <summary>
        /// Import tags from CSV. A dry run returns the per-row preview +
        /// errors; a commit (e-signature required) applies the whole file in
        /// one validated transaction, all-or-nothing.
        /// </summary>
        [HttpPost("import")]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<ActionResult> ImportCsv([FromBody] CsvImportRequest req)
        {
            string username = null;
            if (!req.DryRun)
            {
                var (ok, name, err) = await _esign.VerifyAsync(HttpContext);
                if (!ok) return StatusCode(403, ApiResponse.Fail(err));
                username = name;
            }

            var result = await _tags.ImportCsvAsync(req, this.UserContext(username));
            var msg = result.Errors.Count > 0
                ? $"{result.Errors.Count} problem(s). Nothing was imported."
                : req.DryRun
                    ? $"Ready: {Summary(result)}"
                    : $"Imported: {Summary(result)}";
            return Ok(new ApiResponse<TagBulkResult>
            {
                Success = result.Errors.Count == 0,
                Message = msg,
                Data = result
            });
        }
    }
}
