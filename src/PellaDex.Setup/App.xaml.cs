/*
 * Starts the setup application by taking a session-local named mutex, building the setup workflow
 * and WPF UI services, and then using the command-line arguments to choose between a silent run,
 * an uninstall, the wizard or the dashboard. Windows opened through Track are counted, and closing
 * the last one shuts the application down. Startup failures and unhandled dispatcher errors are
 * logged and shown in a message box. On exit, pending telemetry is flushed with a two-second
 * timeout and the mutex is released.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.ViewModels;
using PellaDex.Setup.ViewModels.Pages;
using Action = System.Action;

namespace PellaDex.Setup.App
{
    public partial class App : Application, IDisposable
    {
        private Mutex? _mutex;
        private ILog _log = NullLog.Instance;
        private ISetupWorkflow? _service;
        private Telemetry.ITelemetryClient? _telemetry;
        private WpfUiServices? _ui;

        // Number of open tracked windows; closing the last one shuts the application down.
        private int _openWindows;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The handler is attached before StartAsync runs, so errors raised on the dispatcher
            // during and after startup are reported.
            DispatcherUnhandledException += OnUnhandledException;
            try
            {
                await StartAsync(e.Args);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.Error($"Startup failed: {ex}");
                MessageBox.Show($"PellaDex setup could not start.\n\n{ex.Message}",
                    "PellaDex setup", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private async Task StartAsync(string[] args)
        {
            // The mutex is requested as owned, and isNew is false when another process in the same
            // session already holds the name. Keeping it in a field holds it until Dispose.
            _mutex = new Mutex(true, "Local\\PellaDexSetup", out var isNew);
            if (!isNew)
            {
                MessageBox.Show("PellaDex setup is already running.", "PellaDex setup",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(4);
                return;
            }

            // Any build metadata after '+' is dropped, so 1.2.3+abc becomes 1.2.3. The version
            // falls back to 1.0.0 when the attribute is absent.
            var version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0] ?? "1.0.0";
            // ProcessPath can be null, so the executable path is rebuilt from the base directory.
            var self = Environment.ProcessPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "PellaDex.Setup.exe");
            var helper = System.IO.Path.Combine(AppContext.BaseDirectory, "PellaDex.Setup.Elevated.exe");

            // The factory decides how privileged installs run. A non-elevated process launches the
            // helper executable through UAC, and an elevated one installs in process. The log and
            // telemetry come back as out values and replace the NullLog used until now.
            _service = Composition.Create(
                (sys, installer, log) => !sys.IsElevated
                    ? new ElevatedHelperClient(new UacProcessLauncher(helper), log)
                    : new InProcessElevatedInstaller(installer),
                selfExePath: self, version: version,
                log: out _log, telemetry: out _telemetry);
            _ui = new WpfUiServices();

            _log.Info($"PellaDex setup {version} started (arguments: {string.Join(' ', args)})");

            // --silent: run without the wizard.
            if (args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase)
                               || a.Equals("/S", StringComparison.OrdinalIgnoreCase)))
            {
                // Parse returns null for unusable arguments, which exits with
                // SilentRunner.InvalidArguments without running anything. Otherwise the silent
                // run's result becomes the process exit code.
                var silentRun = SilentRunner.Parse(args);
                var exitCode = silentRun == null
                    ? SilentRunner.InvalidArguments
                    : await SilentRunner.RunAsync(
                        _service, _telemetry, _log, silentRun, CancellationToken.None);
                Shutdown(exitCode);
                return;
            }

            // These checks are exact and case-sensitive, unlike the silent switches above. They
            // are tried in order, so --uninstall-interactive wins over --uninstall.
            if (args.Contains("--uninstall-interactive"))
            {
                await ShowMsiUninstallAsync();
            }
            else if (args.Contains("--uninstall"))
            {
                try
                {
                    // This path removes PellaDex, removes data only when --remove-data is given,
                    // and never removes Docker Desktop. A SetupException exits with 1, and success
                    // exits with 0.
                    await _service.UninstallAsync(new UninstallSelection(
                        RemovePellaDex: true, RemoveData: args.Contains("--remove-data"), RemoveDockerDesktop: false));
                }
                catch (SetupException se)
                {
                    _log.Warn($"MSI uninstall could not remove all PellaDex resources: {se.Message}");
                    Shutdown(1);
                    return;
                }
                Shutdown(0);
            }
            else if (args.Contains("--resume"))
            {
                await ShowWizardAsync(WizardMode.Resume);
            }
            else if (_service.HasSavedConfig && !args.Contains("--wizard"))
            {
                // Config saved but resources missing (uninstalled/purged) -> wizard.
                var status = await GetStartupStatusAsync();
                // Only these two exact status strings send a saved configuration back to the
                // wizard. Any other status, including null when it could not be read, opens the
                // dashboard.
                if (status == "PellaDex is not installed" || status == "Docker is not installed")
                    await ShowWizardAsync(WizardMode.Install);
                else
                    await ShowDashboardAsync();
            }
            else
            {
                await ShowWizardAsync(WizardMode.Install);
            }
        }

        /// <summary>Status for choosing dashboard vs wizard; null if it cannot be determined.</summary>
        private async Task<string?> GetStartupStatusAsync()
        {
            try
            {
                // Only SetupException is absorbed here; any other exception propagates to the
                // handler in OnStartup.
                return await _service!.GetStatusAsync(CancellationToken.None);
            }
            catch (SetupException ex)
            {
                _log.Warn($"Could not determine PellaDex status at startup: {ex.Message}");
                return null;
            }
        }

        /// <summary>Show the wizard.</summary>
        private async Task ShowWizardAsync(WizardMode mode)
        {
            var vm = new WizardViewModel(_service!, _ui!, mode, _log);
            Track(new MainWindow(vm)).Show();
            await vm.StartAsync();
        }

        /// <summary>Show the dashboard window.</summary>
        private async Task ShowDashboardAsync()
        {
            // The dashboard receives callbacks that open the wizard, add-repositories and
            // uninstall windows. Each of those is tracked, so the application stays alive while
            // any of them is open.
            var vm = new DashboardViewModel(_service!, _ui!,
                wizardMode => ShowWizardAsync(wizardMode),
                ShowAddRepositories,
                ShowUninstall);
            Track(new DashboardWindow(vm)).Show();
            await vm.RefreshAsync();
        }

        /// <summary>Show the uninstall window.</summary>
        private void ShowUninstall()
        {
            var vm = new UninstallViewModel(_service!, _ui!);
            var window = Track(new UninstallWindow(vm));
            vm.CloseRequested += (_, _) => window.Close();
            window.Show();
            vm.InitializeAsync();
        }

        /// <summary>Programs and Features uninstall: blocks until the window closes.</summary>
        private async Task ShowMsiUninstallAsync()
        {
            var vm = new UninstallViewModel(_service!, _ui!, UninstallDialogMode.MsiInteractive);
            // This window is not tracked, because ShowDialog blocks until it closes and the method
            // then sets the exit code itself.
            var window = new UninstallWindow(vm);
            vm.CloseRequested += (_, _) => window.Close();
            // Initialization starts before ShowDialog so it runs while the modal window is open,
            // and it is awaited after the window closes.
            var init = vm.InitializeAsync();
            window.ShowDialog();
            await init;
            // The process exits with 1602 when the view model reports that the MSI uninstall
            // should be aborted, and with 0 otherwise.
            Shutdown(vm.AbortsMsiUninstall ? 1602 : 0);
        }

        /// <summary>Show the add-repositories window.</summary>
        private void ShowAddRepositories()
        {
            // Each add-repositories window gets a fresh WizardState.
            var vm = new AddRepositoriesViewModel(_service!, _ui!, new WizardState());
            Track(new AddRepositoriesWindow(vm)).Show();
        }

        /// <summary>
        /// Increments the open-window count and decrements it on Closed. When the count drops to
        /// zero, the application shuts down with exit code 0.
        /// </summary>
        private T Track<T>(T window) where T : Window
        {
            _openWindows++;
            window.Closed += (_, _) =>
            {
                if (--_openWindows <= 0) Shutdown(0);
            };
            return window;
        }

        private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Error($"Unhandled error: {e.Exception}");
            MessageBox.Show(
                $"Something unexpected happened.\n\n{e.Exception.Message}\n\n" +
                $"The details are in the log: %ProgramData%\\PellaDex\\install.log",
                "PellaDex setup", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception as handled keeps the application running after the message box
            // is dismissed.
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Waits synchronously on the flush, and any failure except out-of-memory is ignored so
            // that exit continues.
            try { _telemetry?.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing, and the mutex is the only resource
        /// released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _mutex?.Dispose();
            GC.SuppressFinalize(this);
        }

        private bool _disposed;
    }
}
