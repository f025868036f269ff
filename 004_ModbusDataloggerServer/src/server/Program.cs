using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using MQTTnet.Protocol;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading.RateLimiting;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using ModbusDatalogger.Client;
using ModbusDatalogger.Server.Demos;
using ModbusDatalogger.Licensing;
using ModbusDatalogger.Server.Workers;
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Drivers;
using ModbusDatalogger.Server.Drivers.Modbus;
using ModbusDatalogger.Server.Drivers.Internal;
using ModbusDatalogger.Server.Drivers.OpcUa;
using ModbusDatalogger.Server.Drivers.S7;
using ModbusDatalogger.Server.Drivers.EtherNetIp;
using ModbusDatalogger.Server.Drivers.Mqtt;
using ModbusDatalogger.Server.Hubs;
using ModbusDatalogger.Server.Historian;
using ModbusDatalogger.Server.Licensing;
using ModbusDatalogger.Server.Runtime;
using ModbusDatalogger.Server.Scripting;
using ModbusDatalogger.Server.Services;
using ModbusDatalogger.Server.Services.Escalation;
using ModbusDatalogger.Server.Services.Forwarding;
using ModbusDatalogger.Server.Services.OpcUaServer;
using ModbusDatalogger.Server.Services.Projects;
using Swashbuckle.AspNetCore.SwaggerUI;
using ModbusDatalogger.Server.Components;

public class Program
{
    private static void Main(string[] args)
    {
        // licence admin CLI — no host, runs and exits.
        if (LicenseCli.IsCommand(args))
        {
            Environment.ExitCode = LicenseCli.Run(args);
            return;
        }
        // Floor how many threads the pool pre-creates so a burst of slow DB and Modbus calls doesn't have to wait on the pool's ramp.
        RuntimeTuning.ConfigureThreadPool(32);

        do
        {
        ProjectRuntime.MarkStarted();
        var builder = WebApplication.CreateBuilder(args);

        // Windows Service / systemd host — works under SCM/sc start or systemctl start/stop;
        // a no-op + normal foreground console run when launched from a terminal.
        builder.Services.AddWindowsService(options => options.ServiceName = "ModbusDatalogger");
        builder.Services.AddSystemd();

        // ── 8. Add Database ──
        // SENTRIQ SCADA: a single system/host database (users/licence) plus one runtime database per project, switched on project open.
        var systemDbPath = builder.Configuration.GetValue<string>("Database:Path")
            ?? Path.Combine(AppContext.BaseDirectory, "data", "datalogger.db");
        var dataDir = Path.GetDirectoryName(Path.GetFullPath(systemDbPath))!;
        Directory.CreateDirectory(dataDir);

        var projects = new ProjectCatalog(dataDir);
        string dbPath;
        // One-time, idempotent bootstrap before DI opens anything:
        // (1) seed the project catalog;
        // (2) aim this process at the active project and apply any pending restore.
        using (var boot = LoggerFactory.Create(b => b.AddConsole()))
        {
            projects.EnsureInitialized(systemDbPath, boot.CreateLogger("Startup"));
            projects.Running = projects.Active;
            dbPath = projects.Running != null ? projects.DbPathFor(projects.Running.Id) : projects.IdleDbPath;

            // Make sure the active project's folder exists before a pending restore writes the runtime DB there.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

            // Applies a backup restore staged by a previous run.
            BackupService.ApplyPendingRestore(dbPath, boot.CreateLogger("Startup"));
        }
        builder.Configuration["Database:SystemPath"] = systemDbPath;  // host DB (settings/licence) - unchanged across projects
        builder.Configuration["Database:Path"] = dbPath;              // active project DB (runtime tables / DbContext)

        builder.Services.AddSingleton(projects);
        var dataProtection = builder.Services.AddDataProtection().SetApplicationName("Torroria.DataLogger")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "keys")));   // ciphertext-at-rest keys
        if (OperatingSystem.IsWindows())
        {
            // Bind the key ring to Windows DPAPI (machine scope): at-rest secrets are then decryptable only on this machine.
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);
        }

        builder.Services.AddDbContextFactory<AppDbContext>(options => options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Scoped, ServiceLifetime.Singleton);
        builder.Services.AddDbContextFactory<SystemDbContext>(options => options.UseSqlite($"Data Source={systemDbPath}"), ServiceLifetime.Singleton);
        builder.Services.AddDbContext<SystemDbContext>(
            options => options.UseSqlite($"Data Source={systemDbPath}"),
            ServiceLifetime.Scoped, ServiceLifetime.Singleton);

        // ── 9. Add Authentication ──
        builder.Services.AddIdentity<ApplicationUser, IdentityRole>(options =>
        {
            options.Password.RequireDigit = true;
            options.Password.RequireLowercase = true;
            options.Password.RequireUppercase = true;
            options.Password.RequireNonAlphanumeric = true;
            options.Password.RequiredLength = 8;
            options.Lockout.MaxFailedAccessAttempts = 5;
            options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            options.Lockout.AllowedForNewUsers = true;
            options.User.RequireUniqueEmail = false;
        })
        .AddEntityFrameworkStores<SystemDbContext>()
        .AddDefaultTokenProviders()
        .AddClaimsPrincipalFactory<AppClaimsPrincipalFactory>();  // app roles reach HttpContext.User so role policies enforce

        // Re-validate the signed-in identity's security stamp every Auth:SecurityStampValidationSeconds (default 60, clamped to 1..3600).
        builder.Services.Configure<SecurityStampValidatorOptions>(o =>
            o.ValidationInterval = TimeSpan.FromSeconds(Math.Clamp(
                builder.Configuration.GetValue<int>("Auth:SecurityStampValidationSeconds", 60), 1, 3600)));

        // Per-IP cap on login attempts: 10 per minute, fixed window. 429 on rejection.
        builder.Services.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            o.AddPolicy("login", ctx => RateLimitPartition.GetFixedWindowLimiter(
                ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
        });

        // Auth:SessionTimeoutMinutes (default 30): inactivity timeout — the cookie slides (renewed on authenticated requests past
        // half-life), so a user working continuously is never logged out, but idle minutes end the session.
        int sessionMinutes = builder.Configuration.GetValue("Auth:SessionTimeoutMinutes", 30);
        builder.Services.ConfigureApplicationCookie(options =>
        {
            // Cookie hardening: not readable from script, not sent on cross-site requests; Secure follows the request scheme.
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            options.ExpireTimeSpan = TimeSpan.FromMinutes(sessionMinutes);
            options.SlidingExpiration = true;
            // SPA API clients see a 401/403 instead of HTML redirects; anonymous browser navigation still lands on the login/unauthorized pages.
            options.LoginPath = "/api/auth/unauthorized";
            options.AccessDeniedPath = "/api/auth/forbidden";
            options.Events.OnRedirectToLogin = ctx =>
            {
                if (ctx.Request.Path.StartsWithSegments("/api"))
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                else
                    ctx.Response.Redirect("/login");
                return Task.CompletedTask;
            };
            options.Events.OnRedirectToAccessDenied = ctx =>
            {
                if (ctx.Request.Path.StartsWithSegments("/api"))
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                else
                    ctx.Response.Redirect("/unauthorized");
                return Task.CompletedTask;
            };
        });

        // ── 11. Register Database Initializer ──
        // Singleton, also run as a hosted service.
        builder.Services.AddSingleton(sp => new DatabaseInitializer(
            sp, sp.GetRequiredService<IHostApplicationLifetime>(),
            sp.GetRequiredService<ILogger<DatabaseInitializer>>(),
            systemDbPath, dbPath, dataDir));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DatabaseInitializer>());

        // ── Add Historian ──
        builder.Services.AddSingleton(new HistorianOptions { Path = HistorianDb.PathFor(dbPath) });
        builder.Services.AddSingleton<HistorianWriter>();
        builder.Services.AddSingleton<IHistorianWriter>(sp => sp.GetRequiredService<HistorianWriter>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<HistorianWriter>());
        builder.Services.AddSingleton<HistorianStore>();
        builder.Services.AddSingleton<TagDirectory>();
        builder.Services.AddSingleton<TagRegistry>();

        builder.Services.AddSingleton<LiveSubscriptions>();
        builder.Services.AddHostedService<LivePushService>();

        builder.Services.AddHostedService<LegacyHistorianArchiveJob>();

        // ── 14. Register Polling Service as Singleton (accessible from UI) ──
        builder.Services.AddSingleton<IPollingControlService, PollingControlService>();
        builder.Services.AddSingleton<ILicenseService, LicenseService>();  // persisted machine-bound licence
        builder.Services.AddSingleton<IFeatureGate, FeatureGate>();        // effective Basic/Plant capabilities
        builder.Services.AddSingleton<IAlarmStateService, AlarmStateService>();  // shared per-tag alarm state across polling & forwarding

        builder.Services.AddSingleton<ISimulatorService, SimulatorService>();

        // ── 15. Protocol drivers ──

        builder.Services.AddSingleton<ModbusConnectionPool>();
        builder.Services.AddSingleton<IProtocolDriver, ModbusDriver>();
        builder.Services.AddSingleton<OpcUaDriver>();
        builder.Services.AddSingleton<IProtocolDriver>(sp => sp.GetRequiredService<OpcUaDriver>());
        builder.Services.AddSingleton<IProtocolDriver, InternalDriver>();
        builder.Services.AddSingleton<IProtocolDriver, S7Driver>();           // Siemens S7 over ISO-on-TCP
        builder.Services.AddSingleton<IProtocolDriver, EipDriver>();          // EtherNet/IP (CIP)
        builder.Services.AddSingleton<IProtocolDriver, MqttSubscribeDriver>();  // MQTT client (subscribe-style, push-based)
        builder.Services.AddSingleton<ModbusServerWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ModbusServerWorker>());
        // ── Data forwarding: outbound push to external systems on tag change.
        builder.Services.AddSingleton<DataForwardingWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DataForwardingWorker>());
        // ── Logbook: persists logged events and serves a filtered feed.
        builder.Services.AddScoped<LogbookService>();
        builder.Services.AddScoped<RecipeService>();
        // ── OPC UA server endpoint — exposes live tag values to external SCADA/HMI/MES clients.
        builder.Services.AddSingleton<OpcUaServerWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<OpcUaServerWorker>());
        // ── Driver registry: resolves a device's protocol to its IProtocolDriver. ──
        builder.Services.AddSingleton<DriverRegistry>();
        builder.Services.AddSingleton<CatalogState>();

        // The simulator service also runs as a hosted service.
        builder.Services.AddHostedService(sp => (SimulatorService)sp.GetRequiredService<ISimulatorService>());
        builder.Services.AddScoped<IAuditLogService, AuditLogService>();
        builder.Services.AddScoped<IConfigurationService, ConfigurationService>();
        builder.Services.AddScoped<IDeviceService, DeviceService>();
        builder.Services.AddScoped<ITagService, TagService>();
        builder.Services.AddScoped<IDeviceIoService, DeviceIoService>();
        builder.Services.AddScoped<IReportService, ReportService>();
        builder.Services.AddScoped<IReportSettingsService, ReportSettingsService>();
        builder.Services.AddScoped<IDataRotationService, DataRotationService>();
        builder.Services.AddScoped<IDiagnosticsService, DiagnosticsService>();
        builder.Services.AddScoped<IAnalyticsService, AnalyticsService>();
        builder.Services.AddScoped<IHmiService, HmiService>();
        builder.Services.AddScoped<DemoProvisioner>();
        builder.Services.AddScoped<IProcessReportService, ProcessReportService>();
        builder.Services.AddScoped<IAlarmService, AlarmService>();
        builder.Services.AddScoped<IDeviceTemplateService, DeviceTemplateService>();
        // ── 14.6 Notifications — multi-channel sender infrastructure + outbox ──
        builder.Services.AddSingleton<INotificationQueue, NotificationQueue>();
        builder.Services.AddScoped<INotificationService, NotificationService>();
        builder.Services.AddScoped<IReportSchedulerService, ReportSchedulerService>();
        builder.Services.AddScoped<IOeeService, OeeService>();
        builder.Services.AddScoped<IBackupService, BackupService>();
        builder.Services.AddScoped<IESignatureService, ESignatureService>();
        builder.Services.AddSingleton<ISecretProtector, SecretProtector>();
        builder.Services.AddScoped<IProductionService, ProductionService>();
        builder.Services.AddScoped<IProjectService, ProjectService>();  // SENTRIQ SCADA: create/archive/restore projects
        builder.Services.AddScoped<IHistorianQueryService, HistorianQueryService>();

        builder.Services.AddScoped<IWebPushService, WebPushService>();

        // SENTRIQ SCADA — single write path for HMI tag writes.
        builder.Services.AddScoped<ITagWriteService, TagWriteService>();
        builder.Services.AddHttpClient();
        // SENTRIQ SCADA: live alarm transitions/acks → the dashboard alarm banner
        builder.Services.AddSingleton<AlarmTransitionFeed>();
        builder.Services.AddSingleton<ScriptConsole>();
        builder.Services.AddSingleton<UiScriptLimiter>();
        builder.Services.AddScoped<ScriptRunService>();
        builder.Services.AddSingleton<ScriptHost>();

        builder.Services.AddHostedService<ModbusPollingWorker>();
        builder.Services.AddHostedService<DataRotationWorker>();
        builder.Services.AddHostedService<NotificationDispatchWorker>();
        builder.Services.AddSingleton<IEscalationService, EscalationService>();
        builder.Services.AddHostedService<EscalationWorker>();
        builder.Services.AddHostedService<TelegramUpdatesWorker>();
        builder.Services.AddHostedService<ReportSchedulerWorker>();
        builder.Services.AddSingleton<MqttPublisherWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MqttPublisherWorker>());
        builder.Services.AddSingleton<WhatsAppBridgeWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WhatsAppBridgeWorker>());
        builder.Services.AddHostedService<BackupWorker>();

        // Script engine — the singleton ScriptHost also runs as the background worker.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ScriptHost>());

        builder.Services.AddHttpContextAccessor();

        // Sign-in via OpenID Connect (configured by OidcOptionsSetup) and AD/LDAP, alongside cookie and API-key authentication.
        builder.Services.AddSingleton<IIdentityPolicyService, IdentityPolicyService>();
        builder.Services.AddSingleton<ILdapAuthenticator, LdapAuthenticator>();   // AD/LDAP sign-in
        builder.Services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>, OidcOptionsSetup>();

        builder.Services.AddAuthentication()
            .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthHandler>("ApiKey", null)
            .AddOpenIdConnect("oidc", (_) => { });

        builder.Services.AddAuthorization(options =>
        {
            // The default policy accepts the Identity application cookie or an X-Api-Key integration key.
            options.DefaultPolicy = new AuthorizationPolicyBuilder(
                IdentityConstants.ApplicationScheme, "ApiKey")
                .RequireAuthenticatedUser()
                .Build();
        });

        builder.Services.AddControllers(o => o.Filters.Add<EngineeringLockFilter>());  // server-side engineering lock
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSignalR();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Torroria SENTRIQ API", Version = "v1", Description = "REST API for MES/ERP integration. Authenticate with an X-Api-Key header (create keys under Integrations) or the interactive session cookie." });
            c.AddSecurityDefinition("ApiKey", new Microsoft.OpenApi.Models.OpenApiSecurityScheme { Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey, In = Microsoft.OpenApi.Models.ParameterLocation.Header, Name = "X-Api-Key", Description = "Integration API key (Plant edition)." });
        });
        builder.Services.AddRazorComponents().AddInteractiveWebAssemblyComponents();
        builder.Services.AddAntiforgery();
        builder.Services.AddCors();

        var app = builder.Build();
        var dbInit = app.Services.GetRequiredService<DatabaseInitializer>();
        // While the database upgrade is still running, every request gets a 503 with Retry-After.
        app.Use(async (ctx, next) =>
        {
            if (!dbInit.IsReady)
            {
                ctx.Response.StatusCode = 503;
                ctx.Response.Headers.RetryAfter = "10";
                await ctx.Response.WriteAsync("Torroria SENTRIQ is upgrading its database. This page will work again in a moment.");
                return;
            }
            await next();
        });
        // No project open: operator/monitoring APIs answer 409 (client shows the open-project panel).
        // /api/auth, /api/projects, /api/license, /api/health, /api/push and /api/identity are always available.
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path;
            if (projects.Running == null && p.StartsWithSegments("/api")
                && !new[] { "/api/auth", "/api/projects", "/api/license", "/api/health", "/api/identity", "/api/push" }.Any(a => p.StartsWithSegments(a)))
            {
                ctx.Response.StatusCode = 409;
                await ctx.Response.WriteAsJsonAsync(new { success = false, error = "no-project", message = "No project is open. Create or open a project first." });
                return;
            }
            await next();
        });

        if (app.Environment.IsDevelopment()) app.UseWebAssemblyDebugging();
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
        });
        app.UseMiddleware<SecurityHeadersMiddleware>();
        // _framework/* files are content-fingerprinted so they can be cached forever via the URL;
        // every other path revalidates instead of shipping stale.
        var fingerprinted = new Regex(@"\.[a-z0-9]{10}\.(wasm|js|dat|pdb|json|mjs)(\.(br|gz))?$", RegexOptions.Compiled);
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = ctx.Context.Request.Path.StartsWithSegments("/_framework") && fingerprinted.IsMatch(ctx.File.Name) ? "public, max-age=31536000, immutable" : "no-cache",
        });

        app.UseRouting();
        app.UseRateLimiter();
        app.UseAuthentication();
        app.UseMiddleware<MustChangePasswordMiddleware>();
        app.UseAuthorization();
        app.UseAntiforgery();

        // ── API documentation (/api/docs) — Plant edition feature; the branch requires the licence feature and a signed-in user ──
        app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments("/api/docs"), branch =>
        {
            branch.Use(async (ctx, next) =>
            {
                var gate = ctx.RequestServices.GetRequiredService<IFeatureGate>();
                if (!await gate.IsEnabledAsync(Feature.Api))
                {
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await ctx.Response.WriteAsync("API documentation requires the Plant edition.");
                    return;
                }
                if (ctx.User.Identity?.IsAuthenticated != true)
                {
                    ctx.Response.Redirect("/login");
                    return;
                }
                await next();
            });
        });
        app.UseSwagger(c => c.RouteTemplate = "api/docs/{documentName}/swagger.json");
        app.UseSwaggerUI(c =>
        {
            c.RoutePrefix = "api/docs";
            c.SwaggerEndpoint("/api/docs/v1/swagger.json", "Torroria SENTRIQ API v1");
            c.DocumentTitle = "Torroria SENTRIQ API";
        });
        app.MapControllers();
        app.MapHub<LiveHub>("/hubs/live");   // per-dashboard live stream
        app.MapRazorComponents<App>()
            .AddInteractiveWebAssemblyRenderMode()
            .AddAdditionalAssemblies(typeof(Routes).Assembly);

        app.Run();  // blocks until shutdown

        } while (ProjectRuntime.RestartInProcess());
    }
}
