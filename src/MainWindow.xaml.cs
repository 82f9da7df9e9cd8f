/*
 * Hosts one authentication attempt in a window. Init stores the owner handle and sign-in
 * parameters. On Loaded, a background task starts the timeout and progress timers, subscribes to
 * remote session notifications and runs AuthenticationHelper, which drives the UI through the Show
 * methods and ends with FinishWithResult. FinishWithResult records only the first result and
 * closes the window; a three-minute timeout or a remote disconnect also ends the attempt as
 * failed. Init must run before the window loads, and Closing undoes the hook, notification
 * registration and timers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TelveTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public bool IsAuthenticated { get; private set; }
        /// <summary>
        /// Stays 0 until a result is recorded, then becomes 1; it is switched atomically because
        /// the timer, the session hook and the helper can each finish the attempt on different
        /// threads.
        /// </summary>
        private int finished;

        private string sid;
        private IntPtr token;
        private int usageScenarioValue;
        private bool isRemote;

        private WindowInteropHelper windowInteropHelper;
        private IntPtr windowHandle;

        private System.Timers.Timer authenticationTimeoutTimer;
        private System.Timers.Timer progressBarDelayTimer;
        private System.Timers.Timer progressBarProgressTimer;

        public MainWindow()
        {
            InitializeComponent();

            windowInteropHelper = new WindowInteropHelper(this);

            // Single-shot timer that fails the attempt when it elapses; System.Timers raises
            // Elapsed on a thread-pool thread, not the UI thread.
            authenticationTimeoutTimer = new System.Timers.Timer();
            authenticationTimeoutTimer.Elapsed += new ElapsedEventHandler(AuthenticationTimeoutTimer_Elapsed);
            authenticationTimeoutTimer.Interval = 3 * 60 * 1000; // 3 minutes
            authenticationTimeoutTimer.AutoReset = false;
            authenticationTimeoutTimer.Enabled = false;

            // Shows the progress bar only if the splash screen is still up one second after start.
            progressBarDelayTimer = new System.Timers.Timer();
            progressBarDelayTimer.Elapsed += new ElapsedEventHandler(ProgressBarDelayTimer_Elapsed);
            progressBarDelayTimer.Interval = 1 * 1 * 1000; // 1 second
            progressBarDelayTimer.AutoReset = false;
            progressBarDelayTimer.Enabled = false;

            // Repeats every 100 ms and adds 1 to the bar on each tick, i.e. 10 per second once it
            // is shown.
            progressBarProgressTimer = new System.Timers.Timer();
            progressBarProgressTimer.Elapsed += new ElapsedEventHandler(ProgressBarProgressTimer_Elapsed);
            progressBarProgressTimer.Interval = 100; // 0,1 seconds
            progressBarProgressTimer.AutoReset = true;
            progressBarProgressTimer.Enabled = false;

            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
        }

        public void Init(IntPtr parentWindowHandle, string sid, IntPtr token, int usageScenarioValue, bool isRemote)
        {
            // Setting Owner from a native handle ties this window to the caller's window.
            windowInteropHelper.Owner = parentWindowHandle;

            this.sid = sid;
            this.token = token;
            this.usageScenarioValue = usageScenarioValue;
            this.isRemote = isRemote;
        }

        public void FinishWithResult(bool result)
        {
            // Only the first result counts, so a timeout firing as a sign-in ends cannot undo it.
            if (Interlocked.Exchange(ref finished, 1) == 1) return;
            // Set before Close is requested, so the value is in place by the time the window
            // closes.
            IsAuthenticated = result;

            // close the window, which will eventually result in quitting the application
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling background thread until the UI thread has swapped
        /// in the control.
        /// </summary>
        public void ShowOnlineAuthenticationUserControl(OnlineAuthenticationUserControl.Params @params)
        {
            Dispatcher.Invoke(() =>
            {
                ShowUserControl(new OnlineAuthenticationUserControl(@params));
            });
        }

        public void ShowOfflineAuthenticationUserControl(OfflineAuthenticationUserControl.Params @params)
        {
            Dispatcher.Invoke(() =>
            {
                ShowUserControl(new OfflineAuthenticationUserControl(@params));
            });
        }

        /// <summary>
        /// Stopping both timers first keeps the bar from appearing or advancing once real content
        /// is ready.
        /// </summary>
        private void ShowUserControl(UserControl userControl)
        {
            progressBarDelayTimer.Stop();
            progressBarProgressTimer.Stop();

            // complete progressbar then proceed
            if (progressBar.Visibility == Visibility.Visible)
            {
                Dispatcher.Invoke(() =>
                {
                    // Example: a bar at 40 jumps to 90 and the content appears a second later; a
                    // bar already at 95 is left unchanged.
                    if (progressBar.Value < 90) progressBar.Value = 90;
                });

                // The swap runs after one second on a thread-pool continuation, so ShowUserControl
                // returns before the content is shown.
                Task.Delay(1000).ContinueWith(_ => {
                    Dispatcher.Invoke(() =>
                    {
                        mainContentGrid.Children.Clear();
                        mainContentGrid.Children.Add(userControl);

                        splashscreenGrid.Visibility = Visibility.Hidden;
                        mainContentGrid.Visibility = Visibility.Visible;
                    });
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    mainContentGrid.Children.Clear();
                    mainContentGrid.Children.Add(userControl);

                    splashscreenGrid.Visibility = Visibility.Hidden;
                    mainContentGrid.Visibility = Visibility.Visible;
                });
            }

        }

        /// <summary>
        /// Returning IntPtr.Zero without setting handled lets the message continue to normal
        /// processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WinApi.WM_WTSSESSION_CHANGE)
            {
                // A remote disconnect ends the attempt as failed.
                if (wParam.ToInt32() == WinApi.WTS_REMOTE_DISCONNECT)
                {
                    FinishWithResult(false);
                }
            }

            return IntPtr.Zero;
        }

        private void AuthenticationTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            FinishWithResult(false);
        }

        private void ProgressBarDelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // If content has already replaced the splash screen, the bar is never shown.
            if (!splashscreenGrid.IsVisible)
            {
                return;
            }

            Dispatcher.Invoke(() =>
            {
                progressBar.Visibility = Visibility.Visible;
                progressBarProgressTimer.Start();
            });
        }

        private void ProgressBarProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                progressBar.Value += 1;
            });
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The native handle must exist before it is registered for notifications and used
            // again in Closing.
            windowHandle = windowInteropHelper.EnsureHandle();

            // Authentication runs off the UI thread so that thread stays free for the
            // Dispatcher.Invoke calls, timer updates and window messages while it runs.
            Task.Run(() =>
            {
                progressBarDelayTimer.Start();
                authenticationTimeoutTimer.Start();
                // The hook is added only if registration succeeded, on the UI thread that owns the
                // window's source.
                if (WinApi.RegisterForCurrentRemoteSessionNotifications(windowHandle))
                {
                    Dispatcher.Invoke(() => HwndSource.FromHwnd(windowHandle).AddHook(WndProc));
                }
                new AuthenticationHelper().Authenticate(this, sid, token, usageScenarioValue, isRemote);
            });
        }

        /// <summary>
        /// Also runs when the window is closed without a result, leaving IsAuthenticated at its
        /// default of false.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // stop listening for session state messages
            HwndSource.FromHwnd(windowHandle).RemoveHook(WndProc);

            // stop listening for remote session state changes
            WinApi.UnRegisterRemoteSessionNotifications(windowHandle);

            // stop the authentication timeout
            authenticationTimeoutTimer.Stop();

            // stop the progressbar
            progressBarProgressTimer.Stop();
            progressBarDelayTimer.Stop();
        }
    }
}
