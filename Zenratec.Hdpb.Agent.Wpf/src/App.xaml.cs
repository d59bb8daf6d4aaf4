/*
 * Starts the tray agent. The static constructor runs first and allows one instance per Windows
 * user: a later launch signals the running one over a named pipe and exits. It then builds the
 * dependency-injection host. The instance constructor applies the culture from the registry and
 * the tooltip delay. OnStartup starts the host, whose services are then fetched through
 * GetService. OnExit stops the host.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenratec.Hdpb.Agent.Wpf.About;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Dialogs;
using Zenratec.Hdpb.Agent.Wpf.Join;
using Zenratec.Hdpb.Agent.Wpf.Log;
using Zenratec.Hdpb.Agent.Wpf.Status;
using ButtonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Buttons.Strings;
using CommonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Common.Strings;

namespace Zenratec.Hdpb.Agent.Wpf
{
	public partial class App
	{
		public const string ProductName = "HDP for Business Agent";

		/// <summary>
		/// Holds the owned mutex in a static field so it stays referenced for the whole life of the
		/// first instance.
		/// </summary>
		private static Mutex mutex;
		private static IHost host;

		private ILogger logger = LogManager.GetLogger();

		public App()
		{
			InitializeCultures();
			InitializeToolTips();
		}

		/// <summary>
		/// Runs before the instance constructor and before any static member is used. The
		/// single-instance check must come before CreateHost so a second launch exits before
		/// building services.
		/// </summary>
		static App()
		{
			EnsureSingleInstance();
			host = CreateHost();
		}

		/// <summary>
		/// Stays empty until OnStartup copies the command-line arguments.
		/// </summary>
		public static string[] Args { get; private set; } = Array.Empty<string>();

		public static Configuration Config { get; } = new Configuration();

		public static T GetService<T>() where T : notnull
		{
			return host.Services.GetRequiredService<T>();
		}

		/// <summary>
		/// Can be null, and then the mutex and pipe names end right after the colon.
		/// </summary>
		public static string? Sid { get => WindowsIdentity.GetCurrent().User?.Value; }

		public static string GetAppDataPath(string path)
		{
			// Example: "logs" gives %LocalAppData%\ZENRATEC\HDP for Business Agent\logs.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENRATEC", ProductName, path);
		}

		/// <summary>
		/// Because this is async void, base.OnStartup and the Startup event run only after
		/// host.StartAsync completes.
		/// </summary>
		protected override async void OnStartup(StartupEventArgs e)
		{
			logger.Info($"App started. Version: {AppUtils.GetAppVersion()}");

			Args = e.Args;

			DispatcherUnhandledException += HandleUncaughtException;

			// Override WPF's mechanism that closes the program when the last window is closed.
			// https://docs.microsoft.com/en-us/dotnet/desktop/wpf/app-development/how-to-override-mainwindow?view=netframeworkdesktop-4.8
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			Win32Utils.SetCursor(Common.Cursors.AppStarting);

			await host.StartAsync();

			base.OnStartup(e);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			logger.Info("App exited.");

			// Resolves the singleton TrayIcon, so the notification uses the same icon instance the
			// rest of the app has shown.
			var trayIcon = GetService<TrayIcon>();
			if (trayIcon.IsVisible)
			{
				trayIcon.ShowNotification(CommonStrings.AppExitNotificationTitle, CommonStrings.AppExitNotificationMessage);
			}

			// Blocks the exiting thread until every hosted service, including PipeServer, has
			// stopped.
			host.StopAsync().Wait();

			base.OnExit(e);
		}

		private static void EnsureSingleInstance()
		{
			if (WpfUtils.IsInDesignMode())
			{
				return;
			}

			// Adding the user SID makes the mutex per user, so different users on the same machine
			// can each run one instance.
			var mutexName = $"Zenratec.Hdpb.Agent.Wpf:{Sid}";

			// With initiallyOwned set to true, isCreatedNew is true only for the process that
			// created the mutex, and that process keeps running.
			mutex = new Mutex(true, mutexName, out var isCreatedNew);
			if (isCreatedNew)
			{
				return;
			}

			// Terminate this process if the main process is not ready.
			if (!PipeServer.IsReady)
			{
				Environment.Exit(0);
			}

			// Grant foreground window permission to main process.
			Win32Utils.GrantForegroundPermission();

			try
			{
				var pipeName = $"Zenratec.Hdpb.Agent.Wpf.Activate:{Sid}";

				using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
				// The connection is the activation signal; no data is written. If it fails or the
				// one-second timeout passes, the error is ignored and the process still exits.
				pipe.Connect(1000);
			}
			catch (Exception)
			{
				// ignored
			}

			// Terminate this process.
			Environment.Exit(0);
		}

		private static IHost CreateHost()
		{
			// TrayIcon and BackupStatusWindow are singletons, so every request gets the same
			// instance. The transient windows are new on each GetService call.
			return Host.CreateDefaultBuilder()
				.ConfigureServices(services =>
				{
					services.AddHostedService<PipeServer>();
					services.AddSingleton<TrayIcon>();
					services.AddTransient<AboutWindow>();
					services.AddTransient<MessageBoxWindow>();
					services.AddTransient<LogsWindow>();
					services.AddSingleton<BackupStatusWindow>();
					services.AddTransient<JoinWindow>();
				}).Build();
		}
		private void HandleUncaughtException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			logger.Error(e.Exception.ToString());

			Win32Utils.RestoreCursor();

			// A FileLoadException with this exact HResult shows the SmartAppControlBlocked text.
			// Any other exception shows its own message.
			var message = e.Exception switch
			{
				FileLoadException fileLoadException when fileLoadException.HResult == -2147020345
					=> CommonStrings.SmartAppControlBlocked,
				_ => e.Exception.Message,
			};

			MessageBoxWindow.Show(new MessageBoxStyle
			{
				Icon = MessageBoxIcon.Error,
				Message = message,
				Button1 = new MessageBoxButtonStyle(
					Text: ButtonStrings.OK,
					IsPrimary: false,
					Width: 80),
			});

			// Marking the exception handled stops WPF's default crash. With OnExplicitShutdown,
			// Shutdown is what actually ends the app, after the modal message box closes.
			e.Handled = true;
			Shutdown();
		}

		/// <summary>
		/// An empty Locale keeps the current culture. A name such as "de-DE" is used if it is
		/// valid. An invalid name is logged as a warning and the current culture stays.
		/// </summary>
		private void InitializeCultures()
		{
			var culture = CultureInfo.CurrentCulture;
			var name = Config.Locale;

			if (!string.IsNullOrEmpty(name))
			{
				try
				{
					culture = new CultureInfo(name);
				}
				catch (Exception ex)
				{
					logger.Warning($"Invalid locale: {name}.", ex);
				}
			}

			logger.Debug($"Set cultures to '{culture}'.");

			// The defaults cover threads created later, and the last two lines cover the thread
			// that is already running.
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
			Thread.CurrentThread.CurrentCulture = culture;
		}

		/// <summary>
		/// Overriding the metadata on DependencyObject sets a 500 ms initial tooltip delay for
		/// every element.
		/// </summary>
		private static void InitializeToolTips()
		{
			// Change default tooltip wait time.
			// https://stackoverflow.com/questions/332633/custom-tooltip-timing-wpf
			ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(500));
		}
	}
}
