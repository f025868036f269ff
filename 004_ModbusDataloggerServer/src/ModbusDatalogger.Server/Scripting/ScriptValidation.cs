/*
 * Checks a script submission and normalizes it in place before use. Fields are trimmed or
 * lowercased, and the tag list is rebuilt as a comma-joined string. Name, description, kind and
 * tag rules come first, and the first failure returns its message. Libraries skip trigger checks
 * and go to ScriptSandbox.CompileLibrary. Other scripts then get interval, watched-tag, size and
 * syntax checks.
 */
using System.Text;
using System.Text.RegularExpressions;
using ModbusDatalogger.Server.Models.DTOs;

namespace ModbusDatalogger.Server.Scripting;

/// <summary>Validation of script submissions; see <see cref="Normalize"/>.</summary>
public static class ScriptValidation
{
  /// <summary>
  /// Counted in UTF-8 bytes rather than characters, and applied only to non-library scripts.
  /// </summary>
  private const int MaxCodeBytes = 64 * 1024;
  private const int MinIntervalMs = 1000;

  /// <summary>
  /// Trimming happens first, so a name cannot start or end with a space.
  /// </summary>
  private static readonly Regex NameRx = new("^[A-Za-z0-9 _\\-\\.]+$", RegexOptions.Compiled);

  /// <summary>
  /// Normalizes the submission in place; returns null when valid, or a reason string.
  /// </summary>
  public static string? Normalize(ScriptDto dto)
  {
    dto.Name = (dto.Name ?? "").Trim();
    if (dto.Name.Length == 0) return "A script name is required.";
    if (dto.Name.Length > 100) return "A script name can be at most 100 characters.";
    if (!NameRx.IsMatch(dto.Name))
      return "A script name may only contain letters, digits, spaces, '_', '-' and '.'.";

    dto.Description = (dto.Description ?? "").Trim();
    if (dto.Description.Length > 500) return "The description can be at most 500 characters.";

    dto.Kind = (dto.Kind ?? "").Trim().ToLowerInvariant();
    if (Array.IndexOf(ScriptHost.Kinds, dto.Kind) < 0) return "Kind must be 'server' or 'library'.";

    dto.Trigger = (dto.Trigger ?? "").Trim().ToLowerInvariant();
    dto.Code ??= "";
    // The list is rewritten for every kind and trigger, not only tagchange.
    dto.Tags = string.Join(",", ScriptHost.SplitList(dto.Tags));
    if (dto.Tags.Length > 4000) return "The tag list is too long.";

    // This branch always returns, either the compile error or null.
    if (dto.Kind == "library")
    {
      dto.Trigger = "manual";     // irrelevant for a library
      if (Encoding.UTF8.GetByteCount(dto.Code) > 256 * 1024)    // libraries can be larger
        return $"A library script can be at most {256} KB.";
      return ScriptSandbox.CompileLibrary(dto.Name, dto.Code).Error;
    }

    if (Array.IndexOf(ScriptHost.Triggers, dto.Trigger) < 0)
      return "Trigger must be one of: timer, tagchange, alarm, startup, manual.";

    if (dto.Trigger == "timer" &&
        (dto.IntervalMs < MinIntervalMs || dto.IntervalMs > 24 * 60 * 60 * 1000))
      return $"A timer script needs an interval between {MinIntervalMs} ms and 24 h.";
    // A non-timer script with an interval of 0 is raised to 1000 instead of being rejected.
    if (dto.Trigger != "timer" && dto.IntervalMs < MinIntervalMs)
      dto.IntervalMs = MinIntervalMs;            // keep the sane minimum

    if (dto.Trigger == "tagchange")
    {
      // Counted from the rebuilt string, so a value like ",," gives 0 tags.
      var n = ScriptHost.SplitList(dto.Tags).Count();
      if (n == 0) return "A tag-change script needs at least one watched tag (Tags, comma-separated).";
      if (n > 100) return $"A tag-change script can watch at most {100} tags.";
    }

    if (Encoding.UTF8.GetByteCount(dto.Code) > MaxCodeBytes)
      return $"A script can be at most {64} KB. Move shared code into a library.";

    return ScriptSandbox.CheckSyntax(dto.Code);
  }

}
