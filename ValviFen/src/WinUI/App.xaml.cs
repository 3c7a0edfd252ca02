using System.Timers;
using Microsoft.Maui.Devices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Resources;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using Microsoft.Extensions.Options;
using System.Text.RegularExpressions;

namespace ValviFen.WinUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : MauiWinUIApplication
    {
        /// <summary>
        /// Zero until AdjustWindowSize first runs, so sizes computed from it before then are zero.
        /// </summary>
        double density;
        const int DialogWidth = 320;
        const int DialogHeight = 320;
        const int DialogMargin = 20;
        AppWindow appWindow;
        LensControlService.Utilities.IApplicationTimer appTimer;
        IDeviceWatcherService deviceWatcherService;
        const string ZeroValue = "0";
        /// <summary>
        /// Unanchored, so a longer string that merely contains six colon- or dash-separated hex
        /// pairs still matches.
        /// </summary>
        const string ValidMacAddressRegexPattern = @"([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})";
        
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the MAUI application instance.
        /// </summary>
        /// <returns></returns>
        protected override MauiApp CreateMauiApp()
        {
            return MauiProgram.CreateMauiApp();
        }

        /// <summary>
        /// Adjusts the window's size before presentation based on the current display density.
        /// </summary>
        private void AdjustWindowSize()
        {
            var currentDensity = DeviceDisplay.Current.MainDisplayInfo.Density;
            // Resizes only when the density changed since the last call, so repeated calls during
            // animation and window changes stay cheap.
            if (currentDensity != density)
            {
                density = currentDensity;

                // At density 1.5 the 320 x 320 dialog becomes 480 x 480 physical pixels.
                var newWidth = (int)(DialogWidth * density);
                var newHeight = (int)(DialogHeight * density);

                appWindow.Resize(new SizeInt32(newWidth, newHeight));
            }
        }

        void AnimateToPosition()
        {
            AdjustWindowSize();

            DisplayArea displayArea = DisplayArea.Primary;

            // Bottom-right corner of the primary work area, inset by DialogMargin on both axes.
            PointInt32 finalPosition = new()
            {
                X = displayArea.WorkArea.Width - appWindow.Size.Width - DialogMargin,
                Y = displayArea.WorkArea.Height - appWindow.Size.Height - DialogMargin
            };

            // Starts below the work area by its own height, so the slide begins fully hidden.
            PointInt32 startPosition = new()
            {
                X = finalPosition.X,
                Y = displayArea.WorkArea.Height + appWindow.Size.Height
            };

            var timer = new Microsoft.UI.Xaml.DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(5) };
            int step = 0;

            appWindow.Show();

            timer.Tick += (s, o) =>
            {
                // DialogMargin doubles as the step count: 21 ticks (0..20) at 5 ms each, and at
                // step 20 the window sits exactly on finalPosition.
                if (step <= DialogMargin)
                {
                    PointInt32 position = startPosition;
                    // Integer arithmetic: multiply before dividing so each step lands on a whole
                    // pixel without accumulating error.
                    position.Y = startPosition.Y - step * (startPosition.Y - finalPosition.Y) / DialogMargin;
                    appWindow.Move(position);
                    step++;
                }
                else
                {
                    timer.Stop();
                    // Subscribed only after the slide ends, so the corner re-pinning in
                    // AppWindow_Changed cannot fight the animation's own Move calls.
                    appWindow.Changed += AppWindow_Changed;
                }
            };

            timer.Start();
        }

        void AnimateOffScreen()
        {
            AdjustWindowSize();

            DisplayArea displayArea = DisplayArea.Primary;

            PointInt32 finalPosition = appWindow.Position;
            // Ends one margin further below than the slide-in start, keeping the window out of
            // view before exit.
            finalPosition.Y = displayArea.WorkArea.Height + appWindow.Size.Height + DialogMargin;
            PointInt32 startPosition = appWindow.Position;

            var timer = new Microsoft.UI.Xaml.DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(5) };
            int step = 0;

            timer.Tick += (s, o) =>
            {
                if (step <= DialogMargin)
                {
                    PointInt32 position = startPosition;
                    position.Y = startPosition.Y + step * (finalPosition.Y - startPosition.Y) / DialogMargin;
                    appWindow.Move(position);
                    step++;
                }
                else
                {
                    timer.Stop();
                    var svc = this.Services.GetService<ValviFen.Shared.IAppLifetimeManager>();
                    // Exit happens only after the last slide step, so the window never vanishes
                    // mid-animation.
                    svc.ExitApp();
                }
            };

            timer.Start();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            string[] cmdLineArgs = Environment.GetCommandLineArgs();

            // Define arguments and options
            var applicationArgument = new Argument<string>("application", "Application");
            var btAddressArgument = new Argument<string>("btAddress", "BluetoothMACaddress");
            var btIdArgument = new Argument<string>("btId", "BluetoothDeviceID");
            var btTypeArgument = new Argument<string>("btType", "BluetoothPairingType");


            // Define the root command
            var rootCommand = new RootCommand("ValviFen");
            rootCommand.AddArgument(applicationArgument);
            rootCommand.AddArgument(btAddressArgument);
            rootCommand.AddArgument(btIdArgument);
            // The pairing type is optional; it is registered only when the raw command line has
            // four entries (program path plus three values).
            if (cmdLineArgs.Length == 4)
            {
                rootCommand.AddArgument(btTypeArgument);
            }


            // Set up the command
            rootCommand.SetHandler(context =>
            {
                MauiProgram.BluetoothMacAddress = context.ParseResult.GetValueForArgument(btAddressArgument);
                MauiProgram.BluetoothDeviceId = context.ParseResult.GetValueForArgument(btIdArgument);
                // Without the fourth argument the type falls back to "0".
                MauiProgram.BluetoothPairingType = context.ParseResult.GetValueForArgument(btTypeArgument) ?? ZeroValue;
            });

            // Parse the args and run the command handler:
            var parser = new CommandLineBuilder(rootCommand).UseDefaults().Build();

            // The handler fills the MauiProgram statics synchronously; the MAC check below depends
            // on it having run.
            parser.Invoke(cmdLineArgs);

            // Validation throws before any window is created.
            if (!Regex.IsMatch(MauiProgram.BluetoothMacAddress, ValidMacAddressRegexPattern))
            {
                throw new ArgumentException($"Invalid MAC address {MauiProgram.BluetoothMacAddress}");
            }

            base.OnLaunched(args);

            // Exits early without a platform window, leaving watcher and timer unstarted.
            var window = Application.Windows[0];
            if (window.Handler?.PlatformView is not { } platformWindow)
            {
                return;
            }

            // Retrieve the app window
            IntPtr windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(platformWindow);
            WindowId windowId = Win32Interop.GetWindowIdFromWindow(windowHandle);
            appWindow = AppWindow.GetFromWindowId(windowId);

            // Customize the app window
            if (appWindow is null)
            {
                return;
            }

            appWindow.Title = "HP Pair";

            if (appWindow.Presenter is OverlappedPresenter overlappedPresenter)
            {
                // Disable the min, max, and close controls
                overlappedPresenter.SetBorderAndTitleBar(false, false);
                overlappedPresenter.IsResizable = false;
                overlappedPresenter.IsAlwaysOnTop = true;

                // Slide the Window up from the trayplay
                AnimateToPosition();
            }
            else
            {
                // Reached before AdjustWindowSize has ever run, so density is still zero here.
                var newWidth = (int)(DialogWidth * density);
                var newHeight = (int)(DialogHeight * density);
                appWindow.Resize(new SizeInt32(newWidth, newHeight));
            }

            deviceWatcherService = this.Services.GetService<IDeviceWatcherService>();
            // Watch starts after the window is shown; removal of this device triggers the
            // slide-away.
            deviceWatcherService.StartWatcher(MauiProgram.BluetoothMacAddress, MauiProgram.BluetoothPairingType);
            deviceWatcherService.DeviceRemovedHandler += OnDeviceRemoved;

            // Whichever fires first, device removal or the timer, detaches the other's path before
            // closing.
            appTimer = this.Services.GetService<LensControlService.Utilities.IApplicationTimer>();
            appTimer.Elapsed += OnTimerElapsed;
            appTimer.Start();

        }
        /// <summary>
        /// May be called off the UI thread, so the window is unhooked and animated on the main thread.
        /// </summary>
        void CloseAppOnEvent()
        {
            deviceWatcherService.StopWatcher();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Unhooked first, on the window's thread, so the corner re-pinning does not snap
                // the window back while it slides away.
                appWindow.Changed -= AppWindow_Changed;
                // cleaning up
                AnimateOffScreen();
            });
        }
        private void OnDeviceRemoved(object? sender, EventArgs e)
        {
            appTimer.Stop();
            appTimer.Elapsed -= OnTimerElapsed;

            CloseAppOnEvent();
        }
        private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // Timer events arrive on a thread-pool thread; the sender is the timer that fired.
            var t = sender as System.Timers.Timer;
            t?.Stop();
            t.Elapsed -= OnTimerElapsed;

            CloseAppOnEvent();
        }

        private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
        {
            if (sender.IsVisible)
            {
                // Re-pins the window to the corner of whichever display it is on whenever it
                // changes, such as after a DPI change.
                AdjustWindowSize();

                DisplayArea displayArea = DisplayArea.GetFromWindowId(sender.OwnerWindowId, DisplayAreaFallback.Primary);

                PointInt32 position = new PointInt32
                {
                    X = displayArea.WorkArea.Width - sender.Size.Width - DialogMargin,
                    Y = displayArea.WorkArea.Height - sender.Size.Height - DialogMargin
                };

                sender.Move(position);
            }
        }
    }

}
