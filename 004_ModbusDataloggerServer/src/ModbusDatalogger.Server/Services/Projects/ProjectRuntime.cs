namespace ModbusDatalogger.Server.Services.Projects;

/// <summary>
/// Process-wide facts the project endpoints need: when this process started (the switch indicator)
/// and whether an in-place service restart has already been requested.
/// </summary>
public static class ProjectRuntime
{
    private static volatile bool _restartRequested;

    public static DateTime StartedUtc { get; private set; } = DateTime.UtcNow;

    public static void MarkStarted()
    {
        StartedUtc = DateTime.UtcNow;
        _restartRequested = false;
    }

    /// <summary>
    /// Stops the host once the response has had time to reach the browser. When running as a Windows
    /// service, a watcher outside the process starts the service again after it has stopped.
    /// </summary>
    public static void RequestRestart(IHostApplicationLifetime lifetime, ILogger logger)
    {
        if (_restartRequested) return;
        _restartRequested = true;

        _ = Task.Run(async () =>
        {
            // Give the HTTP response time to reach the browser before the listener goes away.
            await Task.Delay(750);
            if (Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
                ScheduleServiceStart(logger);
            logger.LogWarning("Restarting to open the selected project");
            lifetime.StopApplication();
        });
    }

    /// <summary>True when a restart was requested and the process is neither a Windows nor a systemd service.</summary>
    public static bool RestartInProcess()
        => _restartRequested
           && !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService()
           && !Microsoft.Extensions.Hosting.Systemd.SystemdHelpers.IsSystemdService();

    private static void ScheduleServiceStart(ILogger logger)
    {
        // The watcher resolves its own service name from our PID, so a rename cannot leave a stale
        // hard-coded name behind.
        var pid = Environment.ProcessId;
        var script =
            $"$n=(Get-CimInstance Win32_Service -Filter 'ProcessId={pid}').Name; if(-not $n){{exit 1}}; " +
            "for($i=0;$i -lt 240;$i++){ if((Get-Service $n).Status -eq 'Stopped'){ Start-Service $n; exit 0 }; Start-Sleep -Milliseconds 500 }";
        try
        {
            // Hidden and not waited on, so this process can exit while the watcher runs.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not schedule the service restart; exiting with an error code for service recovery");
            Environment.ExitCode = 1;
        }
    }
}
