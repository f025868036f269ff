using System;
using System.Threading;

namespace ModbusDatalogger.Server.Runtime;

/// <summary>
/// Grundeinstellungen der Laufzeitumgebung.
/// </summary>
public static class RuntimeTuning
{
    /// <summary>
    /// Hebt das ThreadPool-Minimum abhängig von der Geräteanzahl an, damit viele
    /// gleichzeitige Lese-Tasks nicht auf die verzögerte Thread-Injektion warten.
    /// </summary>
    public static void ConfigureThreadPool(int maxDevices = 32)
    {
        ThreadPool.GetMinThreads(out var wt, out var iot);
        var desired = Math.Max(wt, Environment.ProcessorCount + 2 * maxDevices);
        if (desired > wt)
            ThreadPool.SetMinThreads(desired, iot);
    }
}
