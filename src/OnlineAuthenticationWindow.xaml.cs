/*
 * Shows a WPF window hosting a WebBrowser that renders an HTML page built with DotLiquid from
 * embedded resources. The page script calls back into JavaScriptHandler to deliver a response
 * token, request offline fallback, store user preferences or open a FIDO window. The constructor
 * starts a one-shot three-minute timeout, applies the WinHTTP proxy and browser host flags,
 * applies the user's stored locale, fills the template variables and navigates. After the window
 * closes, the caller reads ResponseToken or ShouldFallbackToOfflineMode. Closing for any reason
 * stops and closes the timer.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using System.Reflection;
using TelveTec.Utils;
using TelveTec.User;
using DotLiquid;
using AlvoNex.Util.Logger;
using System.Linq;
using System.Collections.Generic;
using ZXing;

namespace TelveTec
{
    /// <summary>
    /// Interaction logic for OnlineAuthenticationWindow.xaml
    /// </summary>
    public partial class OnlineAuthenticationWindow : Window
    {
        /// <summary>
        /// 180 * 1000 = 180000 ms, so the window closes itself after three minutes unless something
        /// closes it sooner.
        /// </summary>
        private const int WindowTimeoutMillis = 180 * 1000;

        /// <summary>
        /// Set to true only by LoginOffline; a timeout or a token delivery leaves it false.
        /// </summary>
        public bool ShouldFallbackToOfflineMode { get; private set; }

        private string responseToken;

        /// <summary>
        /// Stays null unless HandleResponseToken or a successful FIDO result sets the backing
        /// field, so a timeout closure yields null here.
        /// </summary>
        public string ResponseToken
        {
            get { return responseToken; }
        }

        private OnlineAuthenticationContext context;

        private Configuration configuration;

        private Logger logger;

        /// <summary>
        /// Key into UserDirectory, used both to read the locale and auto-push setting and to write
        /// them back from script callbacks.
        /// </summary>
        private string sid;

        private WebBrowserHostUIHandler webBrowserHostUIHandler;

        private Timer windowTimeoutTimer;

        public OnlineAuthenticationWindow(OnlineAuthenticationContext context)
        {
            this.context = context;
            this.logger = context.Logger;
            this.configuration = context.Configuration;
            this.sid = context.Sid;
            this.InitializeComponent();

            this.Closing += new CancelEventHandler(this.OnlineAuthenticationWindow_Closing);

            // A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the
            // handler marshals Close through the Dispatcher.
            this.windowTimeoutTimer = new Timer();
            this.windowTimeoutTimer.Elapsed += new ElapsedEventHandler(this.windowTimeoutTimer_Elapsed);
            this.windowTimeoutTimer.Interval = WindowTimeoutMillis;
            // With AutoReset false the timer fires once rather than every 180 seconds.
            this.windowTimeoutTimer.AutoReset = false;
            this.windowTimeoutTimer.Enabled = true;
            this.windowTimeoutTimer.Start();

            // manually search for winhttp proxy and configure the webbrowser accordingly in case we are connecting over an explicit proxy
            string winHttpProxyHost = ProxyHelper.GetWinHttpProxy();
            // The browser proxy is changed only when a WinHTTP proxy is found; the outcome is only
            // logged, so a failed attempt does not stop the window from loading.
            if (!string.IsNullOrEmpty(winHttpProxyHost))
            {
                bool success = ProxyHelper.SetInternetExplorerProxy(winHttpProxyHost);
                logger.Log(String.Format("Attempted to set browser proxy to {0}; success = {1}", winHttpProxyHost, success), SeverityLevel.Information);
			}

            this.webBrowserHostUIHandler = new WebBrowserHostUIHandler(this.webBrowser);
            this.webBrowserHostUIHandler.IsWebBrowserContextMenuEnabled = false;
            // Each flag is OR-ed onto the existing Flags value, so flags already set by the
            // handler are kept.
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.DPI_AWARE;
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.ENABLE_INPLACE_NAVIGATION;
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.DIALOG;
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.USE_WINDOWLESS_SELECTCONTROL;

            // disable dragdrop of web site
            this.webBrowser.AllowDrop = false;

            // initialize JavaScript object for callbacks
            webBrowser.ObjectForScripting = new JavaScriptHandler(this, this.sid, this.context);

            this.webBrowser.Visibility = System.Windows.Visibility.Visible;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // userData may be null; then the culture stays as it is and VAR_AUTO_PUSH falls back
            // to "false".
            UserData userData = UserDirectory.GetUserData(sid);
            if (userData != null && !String.IsNullOrEmpty(userData.Locale))
            {
                // The culture is switched before VAR_LOCALE and the resource lookup below, so both
                // follow the stored locale; for example "de-DE" gives "de" for VAR_LOCALE.
                CultureInfo requestedCulture = CultureInfo.GetCultureInfoByIetfLanguageTag(userData.Locale);
                CultureInfo.CurrentCulture = requestedCulture;
                Properties.Resources.Culture = requestedCulture;
            }

            // retrieve raw HTML content from binary resources
            Template iframeTemplate = DotLiquid.Template.Parse(Properties.Resources.iframe);
            Dictionary<String, Object> locals = new Dictionary<String, Object>();
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            // Only the Logon and UnlockWorkstation scenarios set VAR_U2F to "true"; every other
            // scenario renders "false".
            bool usageScenarioIsU2f = context.UsageScenario == UsageScenario.Logon || context.UsageScenario == UsageScenario.UnlockWorkstation;

            locals.Add("VAR_LOCALE", CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant());
            // The ForceAutoPush configuration setting overrides the per-user AutoPush preference.
            if (context.Configuration.ForceAutoPush)
            {
                locals.Add("VAR_AUTO_PUSH", "true");
            }
            else
            {
                locals.Add("VAR_AUTO_PUSH", (userData == null ? "false" : (userData.AutoPush ? "true" : "false")));
            }     
            locals.Add("VAR_REQUEST_TOKEN", context.RequestToken);
            // Several hosts become one comma-separated value, e.g. hosts "a" and "b" render as
            // "a,b".
            locals.Add("VAR_API_HOST", string.Join(",", this.configuration.ApiHosts));
            locals.Add("VAR_APPLICATION_ID", this.configuration.ApplicationId);
            locals.Add("VAR_SOURCE", assemblyName.Name);
            locals.Add("VAR_VERSION", assemblyName.Version.ToString());
            locals.Add("VAR_U2F", usageScenarioIsU2f? "true" : "false");
         
            // get current culture localized strings and include everything which is 
            // prefixed with I18N_ONLINE_IFRAME keyword
            foreach (System.Collections.DictionaryEntry entry in Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true))
            {
                if (entry.Key.ToString().StartsWith("I18N_ONLINE_IFRAME"))
                    locals.Add(entry.Key.ToString(), entry.Value.ToString());
            }

            // The font is inlined as Base64 so the rendered page needs no external asset.
            locals.Add("ASSET_FONT_OPEN_SANS_NORMAL_B64", Convert.ToBase64String(Properties.Resources.OpenSansNormal));

            // The rendered HTML is loaded as a string, so the page has no URL of its own.
            this.webBrowser.NavigateToString(iframeTemplate.Render(Hash.FromDictionary(locals)));
        }

        /// <summary>
        /// Runs on every close, whether it comes from a timeout, a token or the offline fallback,
        /// so the timer cannot fire again afterwards.
        /// </summary>
        void OnlineAuthenticationWindow_Closing(object sender, CancelEventArgs e)
        {
            this.windowTimeoutTimer.Stop();
            this.windowTimeoutTimer.Close();
        }
        
        /// <summary>
        /// Whitelists digits, letters, the number pad, editing keys and navigation keys. The
        /// modifier check afterwards blocks any combination, so Ctrl+C or Shift+A is swallowed even
        /// though C and A pass the switch.
        /// </summary>
        private void webBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // allow only text entry, editing, Tab- and directional-navigation within WebBrowser
            switch (e.Key)
            {
                case Key.Back:
                case Key.Tab:
                case Key.Enter:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.Delete:
                case Key.D0:
                case Key.D1:
                case Key.D2:
                case Key.D3:
                case Key.D4:
                case Key.D5:
                case Key.D6:
                case Key.D7:
                case Key.D8:
                case Key.D9:
                case Key.A:
                case Key.B:
                case Key.C:
                case Key.D:
                case Key.E:
                case Key.F:
                case Key.G:
                case Key.H:
                case Key.I:
                case Key.J:
                case Key.K:
                case Key.L:
                case Key.M:
                case Key.N:
                case Key.O:
                case Key.P:
                case Key.Q:
                case Key.R:
                case Key.S:
                case Key.T:
                case Key.U:
                case Key.V:
                case Key.W:
                case Key.X:
                case Key.Y:
                case Key.Z:
                case Key.NumPad0:
                case Key.NumPad1:
                case Key.NumPad2:
                case Key.NumPad3:
                case Key.NumPad4:
                case Key.NumPad5:
                case Key.NumPad6:
                case Key.NumPad7:
                case Key.NumPad8:
                case Key.NumPad9:
                case Key.NumLock:
                    break;

                default:
                    e.Handled = true;
                    break;
            }

            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                e.Handled = true;
        }

        private void windowTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Close must run on the UI thread; Invoke blocks the timer thread until the close has
            // finished.
            Dispatcher.Invoke(new Action(() => { Close(); }));
        }

        /// <summary>
        /// ComVisible lets the page script reach this object through window.external after it is
        /// set as ObjectForScripting.
        /// </summary>
        [ComVisible(true)]
        public class JavaScriptHandler
        {
            String sid;
            OnlineAuthenticationWindow mainWindow;
            OnlineAuthenticationContext context;

            public JavaScriptHandler(OnlineAuthenticationWindow mainWindow, String sid, OnlineAuthenticationContext context)
            {
                this.mainWindow = mainWindow;
                this.sid = sid;
                this.context = context;
            }

            public void LoginOffline()
            {
                // The flag is set before Close so it is already true when the caller inspects the
                // closed window.
                mainWindow.ShouldFallbackToOfflineMode = true;
                mainWindow.Close();
            }

            public void HandleResponseToken(string responseToken)
            {
                // The nested class writes the outer window's private field directly; the token is
                // then read through ResponseToken after the window closes.
                mainWindow.responseToken = responseToken;
                mainWindow.Close();
            }

            public void SetAutoPush(bool autoPush)
            {
                // Reads, modifies and writes back the whole stored record for this sid; the
                // constructor picks up the new AutoPush value the next time the window opens.
                UserData userData = UserDirectory.GetUserData(sid);
                userData.AutoPush = autoPush;
                UserDirectory.SetData(sid, userData);
            }

            public void SetLocale(string locale)
            {
                // Matches a neutral culture by its two-letter code, ignoring case, so "DE" selects
                // "de". First throws InvalidOperationException when no neutral culture matches.
                // The page that is already loaded is not re-rendered.
                CultureInfo cultureInfo = CultureInfo.GetCultures(CultureTypes.NeutralCultures).First(c => c.TwoLetterISOLanguageName.Equals(locale, StringComparison.InvariantCultureIgnoreCase));
                UserData userData = UserDirectory.GetUserData(sid);
                userData.Locale = cultureInfo.TwoLetterISOLanguageName;
                UserDirectory.SetData(sid, userData);

                CultureInfo.CurrentCulture = cultureInfo;
                Properties.Resources.Culture = cultureInfo;
            }

            public void ExternalU2FAuthenticationPrompt(string u2fTokenId, string apiType)
            {
                // The FIDO window is created through the main window's Dispatcher and owned by it,
                // so it stays above the authentication window.
                mainWindow.Dispatcher.Invoke(new Action(() =>
                {
                    OnlineFidoAuthenticationWindow fidoAuthenticationWindow = new OnlineFidoAuthenticationWindow(this.context, u2fTokenId, apiType);
                    fidoAuthenticationWindow.Owner = mainWindow;
                    // Success copies the FIDO token and closes this window. A timeout or any other
                    // result keeps the window open and calls the matching script function in the
                    // page so it can react.
                    fidoAuthenticationWindow.OnSubmitResult = (result) =>
                    {
                        if (result == Result.Success)
                        {
                            mainWindow.responseToken = fidoAuthenticationWindow.ResponseToken;
                            mainWindow.Close();
                        }
                        else if (result == Result.Timeout)
                        {
                            mainWindow.webBrowser.InvokeScript("externalU2FAuthenticationTimeout");
                        }
                        else
                        {
                            mainWindow.webBrowser.InvokeScript("externalU2FAuthenticationError");
                        }
                    };
                    fidoAuthenticationWindow.Show();
                }));
            }
        }
    }
}
