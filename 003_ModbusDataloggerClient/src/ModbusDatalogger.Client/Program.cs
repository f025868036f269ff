/*
 * Builds the WebAssembly client's service container and runs it. Every HttpClient sends its
 * requests through a SessionExpiryHandler, which reports each 401 answer to the one shared
 * SessionMonitor. The other client services are then registered over that client.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using ModbusDatalogger.Client.Services;

// The server's host page renders Routes (interactive WebAssembly), so no root component is added here.
var builder = WebAssemblyHostBuilder.CreateDefault(args);
var services = builder.Services;

// A singleton, so all the HttpClients report 401s to one monitor.
services.AddSingleton<SessionMonitor>();
services.AddScoped(sp => new HttpClient(new SessionExpiryHandler(sp.GetRequiredService<SessionMonitor>(), new HttpClientHandler()))
{
    BaseAddress = new Uri(builder.HostEnvironment.BaseAddress),
});
services.AddScoped<ApiClient>();

services.AddScoped<CustomAuthStateProvider>();
// Both service types resolve to the same CustomAuthStateProvider instance, so each sees the same
// sign-in state.
services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<CustomAuthStateProvider>());
services.AddAuthorizationCore();
services.AddCascadingAuthenticationState();

services.AddScoped<LiveDataService>();
services.AddScoped<HistoricalTrendCache>();
services.AddScoped<TagCatalogService>();
services.AddScoped<ShellState>();

await builder.Build().RunAsync();
