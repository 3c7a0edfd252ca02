/*
 * Builds and runs the service's generic host, returning 0 on a graceful exit, -1 if the host fails
 * to start and -2 if waiting for shutdown throws. Configuration is layered in order: default
 * sources, at most one winning flavor file plus any other valid flavor files, the admin file, the
 * development file, and finally the computed path constants. Services are then registered, some
 * only on Windows, and Serilog writes to a rolling file and the console. Main then logs start-up
 * details and starts the host; on macOS the start task goes to the main run loop, elsewhere it is
 * awaited. Ctrl+C, and in Development a "shutdown" line on stdin, cancel one shared token source
 * that ends both start and shutdown waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using LensControlService.Events.Implementation;
using LensControlService.CloudStandIn;
using LensControlService.InstallerStandIn;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Proxy;
using LensControlService.Interfaces.Version;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Templates;
using Serilog.Templates.Themes;

namespace LensControlService {
    internal class Program
    {
        /// <summary>
        /// Both parameters have defaults, so a plain launch runs in Production without waiting for
        /// a debugger.
        /// </summary>
        private static async Task<int> Main(
            ApplicationEnvironment environment = ApplicationEnvironment.Production,
            bool waitForDebugger = false)
        {
            // The debugger wait applies only in Development; in Production the flag is ignored,
            // and otherwise the loop polls every half second with no timeout.
            if (waitForDebugger && environment == ApplicationEnvironment.Development) {
                while (!Debugger.IsAttached) {
                    await Task.Delay(TimeSpan.FromSeconds(0.5));
                }
            }

            var builder = Host.CreateDefaultBuilder();
            // These two are assigned inside the UseSerilog callback while Build runs, and are read
            // after Build, when fileLogFolder is registered with the system database and removed
            // again on exit.
            var serviceFileLogFolder = String.Empty;
            var fileLogFolder = String.Empty;
            // Only set on macOS, where the start task is not awaited here but handed to the main
            // run loop.
            Task? serviceHostTask = null;
            var isWindows = OperatingSystem.IsWindows();
            var isMacOs = OperatingSystem.IsMacOS();

            // Validation failures from every config file check are gathered here and logged after
            // the host is built by ConfigurationLogger.LogConfigurationSettings.
            var configFilesErrorMessages = new List<string>();
            var mtrOptions = new MtrOptions();
            // Remains "Vanilla" when no flavor file passes validation; the value is passed to
            // InjectConstantsConfiguration to choose pairing-app paths.
            var flavor = "Vanilla";

            var serviceHost = builder.UseEnvironment(environment.ToString())
                .ConfigureAppConfiguration((context, configurationBuilder) =>
                {
                    var env = context.HostingEnvironment;

                    // Flavors are tried in this order and each valid one overwrites the flavor, so
                    // the last valid file wins: with the Lens Room and Valnenex Studio files both
                    // valid, the flavor becomes "Valnenex Studio". Later JSON sources also
                    // override earlier keys.
                    TryAddAppsettingsFlavor("Standalone DFU", configurationBuilder, configFilesErrorMessages, env.ContentRootPath, ref flavor);
                    TryAddAppsettingsFlavor("Lens Desktop", configurationBuilder, configFilesErrorMessages, env.ContentRootPath, ref flavor);
                    TryAddAppsettingsFlavor("Lens Room", configurationBuilder, configFilesErrorMessages, env.ContentRootPath, ref flavor);
                    TryAddAppsettingsFlavor("Valnenex Studio", configurationBuilder, configFilesErrorMessages, env.ContentRootPath, ref flavor);

                    // Added after the flavor files, so any key in the admin file overrides the
                    // same key from a flavor file.
                    if (JsonConfigValidator.IsValid("appsettings-Admin.json", env.ContentRootPath, configFilesErrorMessages))
                    {
                        configurationBuilder.AddJsonFile("appsettings-Admin.json", optional: true, reloadOnChange: true);
                    }

                    // The development file is the last JSON source and so overrides both flavor
                    // and admin settings, but only when running in Development.
                    if(environment == ApplicationEnvironment.Development)
                    {
                        if(JsonConfigValidator.IsValid("appsettings.Development.json", env.ContentRootPath, configFilesErrorMessages)) 
                        {
                            configurationBuilder.AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: true);
                        }
                    }

                    // The in-memory constants are added last, so their Constants keys win over any
                    // JSON file that sets the same keys.
                    InjectConstantsConfiguration(configurationBuilder, isWindows, isMacOs, flavor);
                })
                .ConfigureHostOptions(hostOptions =>
                {
                    // Bounds how long the host waits for hosted services to stop once shutdown
                    // begins.
                    hostOptions.ShutdownTimeout = ShutdownTimeouts.ServiceHost;
                })
                .ConfigureLogging((context, logging) =>
                {
                    // Removing the default providers leaves Serilog as the only logging sink;
                    // dispose: true lets the host flush and dispose Serilog when it is disposed.
                    logging.ClearProviders();
                    logging.AddSerilog(dispose: true);
                })
                .ConfigureServices((context, services) =>
                {
                    // The Windows classes on Windows; everywhere else the Mac-style classes, which
                    // need no registry, WMI or Win32 system events.
                    services.UseConstantsOptions(context.Configuration)
                        .Configure<ServiceOptions>(context.Configuration.GetSection(ServiceOptions.Service))
                        .Configure<LensOptions>(context.Configuration.GetSection("Lens"))
                        .AddSingleton<IBus, Bus>()
                        .AddSingleton<Interfaces.IFileSystem, Utilities.Wrappers.FileSystem>()
                        .AddSingleton<Interfaces.IHttpClient, Utilities.Wrappers.HttpClientWrapper>()
                        .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
                        .AddSingleton<Interfaces.IEnvironmentProvider, EnvironmentProvider>()
                        .UseProgramDataDatabase()
                        .UseObjectDatabase()
                        .UseProtectedStorage();
                    // Exactly one platform branch registers the system database, the system events
                    // and the client context provider, and the shared system events registered
                    // next build on them.
                    if (isWindows)
                    {
                        services.UseWindowsRegistrySystemDatabase()
                            .UseWindowsSystemEvents()
                            .AddSingleton<IClientContextProvider, WindowsClientContextProvider>();
                    }
                    else
                    {
                        services.UseMacSystemDatabase()
                            .UseMacSystemEvents()
                            .AddSingleton<IClientContextProvider, MacClientContextProvider>();
                    }
                    services.UseSystemEvents()
                        .UseCloudNetworkAvailability(context.Configuration);

                    // The devices, over the device library; the stand-ins answer for the native
                    // library and the cloud catalog.
                    JalreLixStandIn.JalreLixDevicesFile.Apply(context.Configuration);
                    services.UseCloudCatalogStandIn()
                        .UseDevices(context.Configuration);

                    // The client API that the apps connect to.
                    services.Configure<DeviceSettingsOptions>(context.Configuration.GetSection(DeviceSettingsOptions.OptionsSection))
                        .UseLensServiceApiSocketServer();

                    // The MTR settings and the Bluetooth device watcher, with the system information the
                    // watcher waits for: they need the registry, WMI, service control, user sessions and
                    // the pair filter driver, so they run on Windows only.
                    if (isWindows)
                    {
                        // Services registered only here are absent on macOS, so nothing shared may
                        // require them.
                        services.UseMtrSettings()
                            .UseBluetoothDeviceWatcher()
                            .AddHostedService<SystemEventMonitor.SystemInformationBackgroundService>();
                    }

                    // Device languages, cloud settings policies (delivered by the cloud stand-in), the
                    // in-call state and the call events.
                    services.AddSingleton<DeviceLanguages.Helpers.ILanguagesProvider, DeviceLanguages.Helpers.LanguagesProvider>()
                        .AddHostedService<DeviceLanguages.DeviceLanguagesBackgroundService>()
                        .UseDeviceSettingsPolicies()
                        .UseCloudSettingsPolicyStandIn()
                        .UseInCallStateEvents()
                        .UseCallEvents();

                    // Firmware and software updates: DFU execution, the Lens Desktop software update and
                    // DFU availability; the stand-ins install Lens Desktop and feed the cloud's update
                    // policies. The vendor's update services are disabled on Windows only.
                    services.Configure<DfuOptions>(context.Configuration.GetSection("Dfu"))
                        .UseDfuExecution()
                        .UseDfuValidation()
                        .UseLensDesktopInstallerStandIn()
                        .UseCloudPolicyStandIn();
                    // The update service handler is registered only on Windows.
                    if (isWindows)
                    {
                        services.UsePolyUpdateServiceHandler();
                    }
                })
                .UseSerilog((context, services, configuration) =>
                {
                    // Binds the Constants section, which already holds the in-memory values from
                    // InjectConstantsConfiguration because app configuration is built before this
                    // callback.
                    var constantsOptions = new ConstantsOptions();

                    context.Configuration.GetSection("Constants").Bind(constantsOptions);

                    // Null when LogConfig:FileLog:LogFolder is not configured; the service's
                    // ProgramData log folder is then used instead.
                    fileLogFolder = context.Configuration["LogConfig:FileLog:LogFolder"];

                    var fileLogFilename = "LensControlService.log";
                
                    serviceFileLogFolder = fileLogFolder ?? constantsOptions.ServiceLogsProgramDataPath;
                
                    // A message beginning with eight asterisks is written bare between blank
                    // lines, while every other event becomes one line of UTC ISO time, four-digit
                    // thread id, four-letter uppercase level, message and source context, followed
                    // by any exception.
                    var fileLogTemplate =
                        new ExpressionTemplate(
                            theme: (TemplateTheme?) null,
                            template: "{#if not StartsWith(@m, '********')}"
                                      + "{UtcDateTime(@t):o}|{ThreadId:D4}|{@l:u4}| {@m}  " 
                                      + "({SourceContext})" +Environment.NewLine
                                      + "{@x}"
                                      + "{#end}" 
                                      + "{#if StartsWith(@m, '********')}" + Environment.NewLine + "{@m}" + Environment.NewLine + "{#end}"
                    );
                    
                    // Configuration can add sinks and levels, while the file sink rolls at 10 MiB,
                    // keeps at most 10 files and drops files older than 7 days; the console gets
                    // the same layout.
                    configuration
                        .Enrich.WithThreadId()
                        .Enrich.With<LogSanitizerEnricher>()
                        .ReadFrom.Configuration(context.Configuration)
                        .Destructure.UsingAttributes()
                        .Destructure.With<SensitiveDataDestructuringPolicy>()
                        .WriteTo.File(formatter: fileLogTemplate,
                            path: Path.Combine(serviceFileLogFolder, fileLogFilename),
                            fileSizeLimitBytes: 10 * 1024 * 1024,
                            rollOnFileSizeLimit: true,
                            retainedFileCountLimit: 10,
                            retainedFileTimeLimit: TimeSpan.FromDays(7))
                        .WriteTo.Console(formatter: fileLogTemplate);
                })
                .UseWindowsService()
                // As a Windows service, the lifetime also reports session changes (after
                // UseWindowsService, whose lifetime it replaces).
                .ConfigureServices(services =>
                {
                    // Replaces the lifetime only when the process was really started by the
                    // service manager; console runs keep the default lifetime.
                    if (Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
                    {
                        services.AddSingleton<IHostLifetime, SystemEventMonitor.SessionChangeWindowsServiceLifetime>();
                    }
                })
                .Build();

            try
            {
                // The token ends StartAsync and WaitForShutdownAsync early when cancelled;
                // disposal happens when the outer try exits, after both waits have returned.
                using var gracefulShutdown = new CancellationTokenSource();
                var gracefulShutdownToken = gracefulShutdown.Token;

                if (environment == ApplicationEnvironment.Development)
                {
                    // Only Development adds the stdin "shutdown" channel; Ctrl+C below works in
                    // every environment.
                    AttachDebugShutdownChannels(gracefulShutdown);
                }

                // On macOS the main run loop is stopped before the token is cancelled, so both the
                // run loop and the host wait get released.
                Console.CancelKeyPress += (_, _) =>
                {
                    if (isMacOs)
                    {
                        MacOSCoreFoundationInterop.StopMainRunLoop();
                    }
                    gracefulShutdown.Cancel();
                };
                // GetService, unlike GetRequiredService, yields null when nothing is registered,
                // and the later calls use configuration and systemDatabase directly.
                var logger = serviceHost.Services.GetRequiredService<ILogger<Program>>();
                var configuration = serviceHost.Services.GetService<IConfiguration>();
                var systemDatabase = serviceHost.Services.GetService<ISystemDatabase>();
                var loggerFactory = serviceHost.Services.GetRequiredService<ILoggerFactory>();

                // Stores the configured folder, not the fallback, and every exit path below
                // removes it again.
                systemDatabase.SetMtrLogPath(fileLogFolder);

                var serviceOptions = new ServiceOptions();

                // Bound by hand here so the flavor and display name can be logged before the host
                // starts.
                configuration.GetSection("Service").Bind(serviceOptions);
                
                ConfigurationLogger.LogConfigurationSettings(logger, configuration, configFilesErrorMessages);
                
                LogProgramInformation(logger,
                    serviceHost.Services.GetRequiredService<ILensControlServiceVersion>(), serviceOptions);

                logger.LogInformation("Log files written to: {ServiceFileLogFolder}", serviceFileLogFolder);

                // Proxy detection runs only if a detector is registered and happens before the
                // host is started.
                var proxyDetector = serviceHost.Services.GetService<IProxyDetector>();
                proxyDetector?.Detect();


                try
                {
                    // On macOS StartAsync is not awaited, so its failures do not reach this catch;
                    // on other platforms start errors land here.
                    if(isMacOs) 
                    {
                        serviceHostTask = serviceHost.StartAsync(gracefulShutdownToken);
                    }
                    else 
                    {                        
                        await serviceHost.StartAsync(gracefulShutdownToken);
                    }
                }
                catch (Exception e)
                {
                    // On a failed start the log path registration is undone and the token
                    // cancelled so the stdin watcher stops too.
                    systemDatabase.RemoveMtrLogPath(fileLogFolder);
                    gracefulShutdown.Cancel();

                    logger.LogCritical(e, "Host start failed");
                    return -1;
                }

                try
                {
                    if(isMacOs) 
                    {
                        // Receives the pending start task, so start completion is tied to the
                        // macOS run loop before the shutdown wait.
                        MacOSCoreFoundationInterop.StartMainRunLoop(serviceHostTask);
                    }
                    // Returns when the host is stopped, for example by the service manager, or
                    // when the shared token is cancelled.
                    await serviceHost.WaitForShutdownAsync(gracefulShutdownToken);
                    systemDatabase.RemoveMtrLogPath(fileLogFolder);
                    logger.LogInformation("Exited gracefully");
                }
                catch (Exception e)
                {
                    systemDatabase.RemoveMtrLogPath(fileLogFolder);
                    logger.LogCritical(e, "Exited ungracefully");
                    return -2;
                }

                return 0;
            }
            finally
            {
                // The null check guards only the host; disposing it also disposes Serilog,
                // registered with dispose: true.
                serviceHost?.Dispose();
            }
        }
        /// <summary>
        /// Maps a known flavor name to its file; any other name yields an empty path, which is
        /// handed to the validator as is.
        /// </summary>
        private static void TryAddAppsettingsFlavor
        (
            string flavorToAssign,
            IConfigurationBuilder configurationBuilder,
            List<string> configFilesErrorMessages,
            string contentRootPath,
            ref string flavor
        )
        
        {
            var filePath = flavorToAssign switch
            {
                "Standalone DFU" => "appsettings-StandaloneDFU-flavor.json",
                "Lens Room" => "appsettings-LensRoom-flavor.json",
                "Lens Desktop" => "appsettings-LensDesktop-flavor.json",
                "Valnenex Studio" => "appsettings-ValnenexStudio-flavor.json",
                _ => ""
            };

            // Only a valid file changes the flavor and is added; otherwise the flavor stays as it
            // was and any error is left in configFilesErrorMessages by the validator.
            if (JsonConfigValidator.IsValid(filePath, contentRootPath, configFilesErrorMessages))
            {
                flavor = flavorToAssign;
                // optional: true keeps a file that disappears after validation from failing the
                // build, and reloadOnChange re-reads edits at runtime.
                configurationBuilder.AddJsonFile(filePath, optional: true, reloadOnChange: true);
            }
        }

        private static void LogProgramInformation
            (ILogger<Program> logger, ILensControlServiceVersion version, ServiceOptions serviceOptions)
        {
            // Returns early when Information is off, so the version properties and run ID are not
            // read for nothing.
            if (!logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            logger.LogInformation("Service run ID: {ServiceRunId}", ServiceRunContext.ServiceRunId);

            logger.LogInformation("{ProductName} version {Version}, {LegalCopyright}", version.ProductName, version.Version,
                version.LegalCopyright);

            logger.LogInformation("Configuration flavor: {ConfigurationFlavor}", serviceOptions.ConfigurationFlavor);
            logger.LogInformation("DisplayName: {DisplayName}", serviceOptions.DisplayName);
        }

        /// <summary>
        /// Starts a fire-and-forget reader on stdin that cancels the shared token on a "shutdown"
        /// line, stopping once the token is cancelled by any source.
        /// </summary>
        private static void AttachDebugShutdownChannels(CancellationTokenSource gracefulShutdown)
        {
            // When the debugger disconnects, the process is terminated without a chance to clean up (Serilog, etc).
            // Watching stdin for a "shutdown" command allows a graceful shutdown to be requested instead.
                
            _ = Task.Run(async () =>
            {
                var stdin = Console.OpenStandardInput();
                // Each read returns at most 32 bytes and is checked alone, so the command must
                // arrive whole in one read with only surrounding whitespace.
                var buf = new byte[32];
                while (!gracefulShutdown.IsCancellationRequested)
                {
                    // The token is passed to the read, so cancellation from Ctrl+C or a failed
                    // start also ends a read that is waiting.
                    var r = await stdin.ReadAsync(buf, gracefulShutdown.Token);
                    if (Encoding.UTF8.GetString(buf, 0, r).Trim() == "shutdown")
                    {
                        gracefulShutdown.Cancel();
                    }
                }
            });
        }

        /// <summary>
        /// Computes install, data, log and temp paths for the current platform and flavor, and
        /// publishes them as in-memory Constants keys for ConstantsOptions to bind.
        /// </summary>
        private static void InjectConstantsConfiguration(IConfigurationBuilder configurationBuilder, bool isWindows,
            bool isMacOs, string flavor)
        {
            // Every Program Files path below is derived from this folder, including the
            // flavor-dependent pairing app path.
            var programFilesValnenexPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valnenex");
            // On macOS both shared and per-user data resolve to the user's Library/Application
            // Support/Valnenex folder; other platforms use CommonApplicationData and
            // LocalApplicationData respectively.
            var commonApplicationDataPath = isMacOs ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support", "Valnenex")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valnenex");
            // Differs from commonApplicationDataPath only off macOS, where it is the per-user
            // LocalApplicationData folder.
            var localAppData = isMacOs ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Application Support", "Valnenex")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnenex");
            var tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Appdata", "Local", "Temp");
            var windowsTempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            // Falls back to "C:" when SystemDrive is unset, e.g. outside Windows.
            var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            var winErrorDumpDir = Path.Combine(systemDrive, "Users", "Admin", "AppData", "Local", "Temp");
            var liveProxyCertificatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "oz-client");
            var serviceProgramDataPath = Path.Combine(commonApplicationDataPath, "Lens Control Service");
            var dfuProgramDataPath = Path.Combine(commonApplicationDataPath, "DFU");
            // The log folders below hang off this one; for example serviceLogsProgramDataPath is
            // programDataLogs joined with "Lens Control Service", which also serves as the default
            // Serilog folder.
            var programDataLogs = Path.Combine(commonApplicationDataPath, "Logs");
            var programFilesValnenexNotificationsPath = Path.Combine(programFilesValnenexPath, "Notification UI");
            var programFilesValnenexLensDesktopPath = Path.Combine(programFilesValnenexPath, "Valnenex Lens Desktop");
            var programFilesValnenexStudioPath = Path.Combine(programFilesValnenexPath, "Valnenex Studio");
            var programFilesValnenexLcsPath = Path.Combine(programFilesValnenexPath, "Lens Control Service");
            var hpPairAppUserDataDir = Path.Combine(localAppData, "ValviFen");
            var serviceLogsProgramDataPath = Path.Combine(programDataLogs, "Lens Control Service");
            var clockworkLogsProgramDataPath = Path.Combine(programDataLogs, "Clockwork");
            var hpPairLogsProgramDataPath = Path.Combine(programDataLogs, "Ixvevo Pair");
            var hpPairDriverLogsProgramDataPath = Path.Combine(programDataLogs, "HpPairDriver");
            var devicesProgramDataPath = Path.Combine(programDataLogs, "Devices");
            // The Valnenex Studio flavor keeps the pair app under its own install folder with a
            // different folder name; every other flavor uses the Lens Desktop folder.
            var hpPairFolderName = flavor == "Valnenex Studio" ? "HPPairApp" : "Ixvevo Pair";
            // For the studio flavor this gives programFilesValnenexStudioPath joined with
            // "HPPairApp"; for any other flavor, including "Vanilla", the Lens Desktop folder
            // joined with "Ixvevo Pair".
            var programFilesValnenexOpenPairingPath = flavor == "Valnenex Studio" ? programFilesValnenexStudioPath : programFilesValnenexLensDesktopPath;
            var programFilesValnenexHpPairPath = Path.Combine(programFilesValnenexOpenPairingPath, hpPairFolderName);
            // These codes are fixed and published unchanged whatever the platform or flavor.
            var upgradeCodeLcs = "8CADC38F-F0FB-43AF-9AB1-187665C977AE";
            var upgradeCodeRoom = "17C246CB-6AC4-4707-AEE6-7BFBA3E80973";
            var upgradeCodeCombined = "ED83D323-BD6E-49AD-A80E-A9EA19974C16";
            var oobeClientLogsPath = "C:\\Users\\Skype\\AppData\\Roaming\\Valnenex";
            var skypeUserTeamsRoomInstallPath = Path.Combine(systemDrive, "Users", "Skype", "AppData", "local", "Packages", "MSTeamsRooms_8wekyb3d8bbwe", "LocalCache", "Local", "Microsoft", "OneAuth", "accounts");
            // Uses the directory of the assembly that runs this code.
            var nugetRootPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Keys are built with nameof, so each binds to the ConstantsOptions property of the
            // same name, and renaming a property renames its key.
            configurationBuilder.AddInMemoryCollection(
                new Dictionary<string, string>
                {
                    {$"Constants:{nameof(ConstantsOptions.ValnenexParentFolder)}", "Valnenex"},
                    {$"Constants:{nameof(ConstantsOptions.MacOsLibraryApplicationSupportPath)}", "Library/Application Support"},
                    {$"Constants:{nameof(ConstantsOptions.MacOSLibraryApplicationSupportLegacyPath)}", liveProxyCertificatePath},
                    {$"Constants:{nameof(ConstantsOptions.MacOSVolumeMountPath)}", "/Volumes/"},
                    {$"Constants:{nameof(ConstantsOptions.ProgramFilesValnenexPath)}", programFilesValnenexPath},
                    {$"Constants:{nameof(ConstantsOptions.ProgramDataPath)}", commonApplicationDataPath},
                    {$"Constants:{nameof(ConstantsOptions.LocalDataPath)}", localAppData},
                    {$"Constants:{nameof(ConstantsOptions.ServiceProgramDataPath)}", serviceProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.DfuProgramDataPath)}", dfuProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.ProgramdataLogsPath)}", programDataLogs},
                    {$"Constants:{nameof(ConstantsOptions.ProgramFilesValnenexNotificationsPath)}", programFilesValnenexNotificationsPath},
                    {$"Constants:{nameof(ConstantsOptions.ProgramFilesValnenexLensDesktopPath)}", programFilesValnenexLensDesktopPath},
                    {$"Constants:{nameof(ConstantsOptions.ProgramFilesValnenexLcsPath)}", programFilesValnenexLcsPath},
                    {$"Constants:{nameof(ConstantsOptions.HpPairAppUserDataDir)}", hpPairAppUserDataDir},
                    {$"Constants:{nameof(ConstantsOptions.HpPairLogsProgramDataPath)}", hpPairLogsProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.HpPairDriverLogsProgramDataPath)}", hpPairDriverLogsProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.DevicesDataLogsPath)}", devicesProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.ServiceLogsProgramDataPath)}", serviceLogsProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.ClockworkLogsProgramDataPath)}", clockworkLogsProgramDataPath},
                    {$"Constants:{nameof(ConstantsOptions.ProgramFilesValnenexHpPairPath)}", programFilesValnenexHpPairPath},
                    {$"Constants:{nameof(ConstantsOptions.OobeClientLogsPath)}", oobeClientLogsPath},
                    {$"Constants:{nameof(ConstantsOptions.NugetRootPath)}", nugetRootPath},
                    {$"Constants:{nameof(ConstantsOptions.InstallerLogsTempPath)}", tempDir},
                    {$"Constants:{nameof(ConstantsOptions.NightlyInstallerLogsPath)}", windowsTempDir},
                    {$"Constants:{nameof(ConstantsOptions.AdminInstallerLogsPath)}", winErrorDumpDir},
                    {$"Constants:{nameof(ConstantsOptions.UpgradeCodeLCS)}", upgradeCodeLcs},
                    {$"Constants:{nameof(ConstantsOptions.UpgradeCodeRoom)}", upgradeCodeRoom},
                    {$"Constants:{nameof(ConstantsOptions.UpgradeCodeCombined)}", upgradeCodeCombined},
                    {$"Constants:{nameof(ConstantsOptions.SkypeUserTeamsRoomInstallPath)}", skypeUserTeamsRoomInstallPath},
                }
            );
        }

        /// <summary>
        /// The member name becomes the host environment name through ToString in UseEnvironment,
        /// and Development also enables the debugger wait, the development file and the stdin
        /// channel.
        /// </summary>
        private enum ApplicationEnvironment
        {
            Production,

            Development
        }
    }

}
