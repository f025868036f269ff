using System.Collections.Generic;

namespace ModbusDatalogger.Server.Services;

// ── Modelos que cruzam HttpContext para services (§ C1 + C6) ───────────────────

/// <summary>
/// t_User capturado no controller ([Authorize] é garantia suficiente para extrair
/// o claim) e passado para a camada de services. Identity volta para o composition
/// root — services são POCOs testáveis sem HttpContext/ClaimsPrincipal.
/// </summary>
public sealed record UserContext(string UserId, string UserName, string Ip, string? SignReason = null)
{
    /// <summary>Sufixo canônico para toda trilha de auditoria (§ C2.4). signReason
    ///  marca transação confirmada com senha (assinatura eletrônica 21 CFR §11).</summary>
    public string AuditSuffix => SignReason is null ? "" : $"; E-SIGNED, reason: {SignReason}";

    /// <summary>Planos que não têm t_User (worker de coleta) usam este contexto.</summary>
    public static readonly UserContext System = new("SYSTEM", "System", Ip: null!);
}

/// <summary>
/// Resultado mínimo da camada de services: basta para os consumidores que só
/// reportam sucesso/erro (controller, worker, DeviceOffline...). NÃO carrega nada
/// de nuvem: a camada de services é servidor puro.
/// </summary>
public class ServiceResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    /// <summary>HTTP status que o controller mapeia para a resposta (?? 200).</summary>
    public int Status { get; init; } = 200;
    /// <summary>Erros acumulados de negócio: devolvidos como 422 + details pelo controller.</summary>
    public List<string> Errors { get; init; } = new();

    public static ServiceResult Ok(string message = "OK")
        => new() { Success = true, Message = message };

    public static ServiceResult Fail(int status, string message, List<string>? errors = null)
        => new() { Status = status, Message = message, Errors = errors ?? new() };
}

/// <summary>Resultado de services que retornam entidade (create/update).</summary>
public sealed class ServiceResult<T> : ServiceResult
{
    public T? Data { get; init; }

    public static ServiceResult<T> Ok(T data, string message = "OK")
        => new() { Success = true, Data = data, Message = message };

    public static new ServiceResult<T> Fail(int status, string message, List<string>? errors = null)
        => new() { Status = status, Message = message, Errors = errors ?? new() };
}
