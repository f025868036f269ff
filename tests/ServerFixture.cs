using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace ModbusDatalogger.Tests;

/// <summary>The built server, started as its own process on a free 127.0.0.1 port with an empty data folder.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private Process? _process;
    public string DataDir { get; } = Directory.CreateTempSubdirectory("sentriq-web-").FullName;
    public string BaseUrl { get; private set; } = "";
    public string AdminPassword { get; set; } = "";
    public System.Text.StringBuilder Log { get; } = new();

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public async Task InitializeAsync()
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        var dll = Path.Combine(AppContext.BaseDirectory, "ModbusDatalogger.Server.dll");
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var a in new[] { dll, "--urls", BaseUrl, "--Database:Path", Path.Combine(DataDir, "datalogger.db") })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (Log) Log.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (Log) Log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        await WaitReadyAsync();
    }

    /// <summary>Waits until the server answers (again, after an in-process restart).</summary>
    public async Task WaitReadyAsync()
    {
        using var http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        for (var i = 0; i < 240; i++)
        {
            if (_process!.HasExited) throw new InvalidOperationException("The server exited:\n" + Log);
            try
            {
                if ((await http.GetAsync("/healthz")).StatusCode is HttpStatusCode.OK) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(250);
        }
        throw new TimeoutException("The server did not start:\n" + Log);
    }

    /// <summary>A client with its own cookie jar.</summary>
    public HttpClient NewClient() => new(new HttpClientHandler { CookieContainer = new CookieContainer() })
    { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<JsonElement> ReadAsync(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    public Task DisposeAsync()
    {
        try { _process?.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}
