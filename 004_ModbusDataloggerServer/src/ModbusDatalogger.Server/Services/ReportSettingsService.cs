using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Helpers;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>Report branding: the single ReportSettings row (Id 1). While the licence is in its evaluation
/// the settings carry <see cref="ReportWatermark.EvaluationText"/>, so every report made then is watermarked.</summary>
public class ReportSettingsService : IReportSettingsService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IAuditLogService _audit;
    private readonly IFeatureGate _features;

    public ReportSettingsService(IDbContextFactory<AppDbContext> dbFactory, IAuditLogService audit, IFeatureGate features)
    {
        _dbFactory = dbFactory; _audit = audit; _features = features;
    }

    public async Task<ReportSettingsDto> GetAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.ReportSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1);
        return await ToDtoAsync(s);
    }

    public async Task<ReportSettingsDto> SaveAsync(ReportSettingsDto dto, string userId, string userName, string ipAddress)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var s = await db.ReportSettings.FirstOrDefaultAsync(x => x.Id == 1);
        var isNew = s == null;
        s ??= new ReportSettings { Id = 1 };
        s.Title = (dto.Title ?? "").Trim();
        s.CompanyName = (dto.CompanyName ?? "").Trim();
        s.HeaderText = (dto.HeaderText ?? "").Trim();
        s.FooterText = (dto.FooterText ?? "").Trim();
        s.ShowGeneratedTimestamp = dto.ShowGeneratedTimestamp;
        s.ShowFilterSummary = dto.ShowFilterSummary;
        s.ShowPageNumbers = dto.ShowPageNumbers;
        s.LogoBase64 = string.IsNullOrWhiteSpace(dto.LogoBase64) ? null : dto.LogoBase64;
        s.LogoMimeType = s.LogoBase64 == null ? null : dto.LogoMimeType;
        s.UpdatedAt = DateTime.UtcNow;
        if (isNew) db.ReportSettings.Add(s);
        await db.SaveChangesAsync();
        await _audit.LogAsync(userId, userName, "Report Settings Updated", "Config", "ReportSettings", s.Id.ToString(), null, null, ipAddress,
            $"Title={s.Title}, Company={s.CompanyName}, Logo={(s.LogoBase64 == null ? "none" : "set")}");
        return await ToDtoAsync(s);
    }

    private async Task<ReportSettingsDto> ToDtoAsync(ReportSettings? s)
    {
        var dto = s == null ? new ReportSettingsDto() : new ReportSettingsDto
        {
            Title = s.Title, CompanyName = s.CompanyName, HeaderText = s.HeaderText, FooterText = s.FooterText,
            ShowGeneratedTimestamp = s.ShowGeneratedTimestamp, ShowFilterSummary = s.ShowFilterSummary,
            ShowPageNumbers = s.ShowPageNumbers, LogoBase64 = s.LogoBase64, LogoMimeType = s.LogoMimeType,
        };
        dto.Watermark = (await _features.GetLicenseAsync()).Evaluation ? ReportWatermark.EvaluationText : null;
        return dto;
    }
}
