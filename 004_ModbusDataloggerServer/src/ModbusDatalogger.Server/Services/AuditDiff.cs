using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Diff campo-a-campo (before, after) para trilhas de auditoria de update (§ C2.2,
/// 21 CFR Part 11 §10.e). Reflexão só sobre tipos primitivos/string/decimal — NUNCA em
/// colunas BLOB (Certificate, WritableTagsJson, SettingsJson sensível, password hash):
/// o que vale e-journal assinado fica no metadado, não no próprio certificado/segredo.
/// </summary>
public static class AuditDiff
{
    private static readonly HashSet<string> Ignored = new(StringComparer.Ordinal)
    {
        "Version", "CreatedAt", "UpdatedAt",  // controle interno / carimbos do save
        "Device", "Tags", "Groups",           // navegações
        "Secret", "SettingsJson", "DeviceName", "Protocol", "GroupPath", "AlarmCount", "IsWritable" // BLOB/segredo/DTO derivado
    };

    public static List<string> Compare(object before, object after, string prefix = "")
    {
        var list = new List<string>();
        if (before is null || after is null) return list;
        var type = before.GetType();
        if (type != after.GetType()) return list;
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
            if (Ignored.Contains(prop.Name)) continue;
            var underlying = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (!(underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string)
                  || underlying == typeof(decimal) || underlying == typeof(double))) continue;
            var b = prop.GetValue(before);
            var a = prop.GetValue(after);
            if (Equals(b, a)) continue;
            list.Add($"{prefix}{prop.Name}: {Show(b)} → {Show(a)}");
        }
        return list;
    }

    private static string Show(object? v) => v switch
    {
        null => "∅",
        string s => $"'{s}'",
        double d => d.ToString("0.######", CultureInfo.InvariantCulture),
        bool b => b ? "yes" : "no",
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
    };
}
