using System;
using System.Threading;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Número de versão do catálogo de equipamentos/parâmetros. Copiado em cada
/// <see cref="CollectionPlan"/> quando o plano é construído; o worker recria os
/// planos ao detectar divergência (login/alarm/calibration/equipment/param CRUD +
/// AutoProvision bumpam).
/// </summary>
public sealed class CatalogState
{
    public long Version => Interlocked.Read(ref _version);

    public void Bump() => Interlocked.Increment(ref _version);

    // Valor inicial não-zero: carimbo de tempo do momento da criação.
    private long _version = DateTime.UtcNow.Ticks;
}
