/*
 * Builds and starts the ASP.NET Core host with Serilog logging, JWT bearer authentication,
 * controllers serialized by Newtonsoft in snake case, and singleton services. Run then creates the
 * data folder and migrates the database before it sets up the request pipeline and starts the
 * server. Run blocks only until the host reports that it has started, or until its run task ends
 * first. The built app stays reachable through the static App.
 */
namespace Zenratec.Hdp.Timeback;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Serialization;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Middlewares;
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Authentication;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Serilog;

internal class WebApp(string[] args)
{
    public static WebApplication App { get; private set; }

    public void Run()
    {
        var app = this.BuildApp();
        // App is stored before any startup step, so it is already set even if a later step throws.
        WebApp.App = app;

        // Application Startup
        Variables.ReadFromConfig(app.Configuration);

        // Create data folder
        var dataFolder = new DirectoryInfo(Application.ProgramDataFolder);
        if (dataFolder.Exists == false)
        {
            dataFolder.Create();
        }

        // Create database
        using (var context = new AppDbContext())
        {
            // Migrate applies pending migrations and creates the database if it is missing;
            // because it runs before the server starts, requests never meet an outdated schema.
            context.Database.Migrate();
        }

        // Initial Log level
        Context.SetLogLevel(app.Configuration["Serilog:MinimumLevel:Override:Zenratec"]);

        // http request pipeline
        app.UseWebSockets();

        app.UseHttpsRedirection();

        // Authentication must come before authorization, so the bearer token has already set the
        // user when authorization checks it.
        app.UseAuthentication();
        app.UseAuthorization();

        // Registered after the auth middlewares, so requests those middlewares reject never reach
        // it.
        app.UseCustomMiddleware<LogRequestBodyMiddleware>();

        // map controller rules
        app.MapControllers();

        // start the web application asynchronously (a failed start disposes the app's services)
        var started = app.Lifetime.ApplicationStarted.WaitHandle;
        var running = app.RunAsync();

        // wait the web application to be ready; a failed start throws its error here
        if (WaitHandle.WaitAny([started, ((IAsyncResult)running).AsyncWaitHandle]) == 1)
        {
            // Index 1 means the run task ended before the started signal, and GetResult rethrows
            // its exception. If the started signal comes first, Run returns while the server keeps
            // running in the background task.
            running.GetAwaiter().GetResult();
        }
    }

    private WebApplication BuildApp()
    {
        var builder = WebApplication.CreateBuilder(args);

        // Configuration
        var config = builder.Configuration;

        // Logging
        var logger = new LoggerConfiguration()
            .ReadFrom.Configuration(config)
            .Enrich.FromLogContext()
            .CreateLogger();

        // The default providers are removed so that Serilog is the only logging sink; passing
        // false keeps the provider from disposing the Serilog logger.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(logger, false);

        // JWT Authention
        builder.Services
            .AddAuthentication(options =>
            {
                // All three defaults name Bearer, the scheme that AddJwtBearer registers by
                // default, so every authenticate and challenge goes to the JWT handler.
                options.DefaultAuthenticateScheme = "Bearer";
                options.DefaultChallengeScheme = "Bearer";
                options.DefaultScheme = "Bearer";
            })
            .AddJwtBearer(options =>
            {
                options.SaveToken = true;
                options.RequireHttpsMetadata = false;
                // A token is accepted only if it carries the configured issuer and audience, is
                // within its lifetime, and is signed with JwtSecurityKey.Key.
                options.TokenValidationParameters = new TokenValidationParameters()
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidAudience = config["JWT:Audience"],
                    ValidIssuer = config["JWT:Issuer"],
                    IssuerSigningKey = JwtSecurityKey.Key,
                };
            });

        // add controller using newtonsoft.json filter
        builder.Services
            .AddControllers()
            .AddNewtonsoftJson(options =>
            {
                // JSON property names are read and written in snake case, so SectorSize appears as
                // sector_size.
                options.SerializerSettings.ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy(),
                };
            });

        // register services into DI
        builder.Services.AddSingleton<IAuthenticationService, AuthenticationService>();
        // Each service is a singleton: one instance shared by all requests for the app's lifetime,
        // so its state must tolerate concurrent use.
        builder.Services.AddSingleton<IBmrService, BmrService>();
        builder.Services.AddSingleton<IDbBackupService, DbBackupService>();
        builder.Services.AddSingleton<IDebugService, DebugService>();
        builder.Services.AddSingleton<IEventService, EventService>();
        builder.Services.AddSingleton<IExtensionMethodService, ExtensionMethodService>();
        builder.Services.AddSingleton<IHdpProxyService, HdpProxyService>();
        builder.Services.AddSingleton<ILogService, LogService>();
        builder.Services.AddSingleton<IPowerShellService, PowerShellService>();
        builder.Services.AddSingleton<IRecoveryService, RecoveryService>();
        builder.Services.AddSingleton<IRegistrationService, RegistrationService>();
        builder.Services.AddSingleton<ISystemService, SystemService>();
        builder.Services.AddSingleton<ISystemTrayService, SystemTrayService>();
        builder.Services.AddSingleton<IUploadService, UploadService>();
        builder.Services.AddSingleton<IWebSocketService, WebSocketService>();

        return builder.Build();
    }
}
