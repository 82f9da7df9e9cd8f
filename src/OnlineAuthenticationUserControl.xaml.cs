/*
 * Shows the online sign-in step as a page rendered into an embedded web browser and turns what
 * that page reports into a final result. The constructor fills a DotLiquid template with locale,
 * auto-push, request token, hosts, application id, version and localized strings, then navigates
 * to the rendered HTML. Page script calls back through JavaScriptHandler to log, record the host
 * that loaded, save preferences, go offline, or hand a token to Finalize. Finalize ends the dialog
 * through MainWindow.FinishWithResult, with true only after the transaction is deleted and user
 * data saved.
 */
using DotLiquid;
using AlvoNex.Util.Logger;
using TelveTec.Properties;
using TelveTec.User;
using TelveTec.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace TelveTec
{
    public partial class OnlineAuthenticationUserControl : AuthenticationUserControl
    {
        private readonly Params @params;
        private WebBrowserHostUIHandler webBrowserHostUIHandler;

        public OnlineAuthenticationUserControl(Params @params)
        {
            this.@params = @params;

            string winHttpProxy = ProxyHelper.GetWinHttpProxy();
            // A configured WinHTTP proxy is copied to the Internet Explorer proxy settings before
            // the page is loaded. Whether the copy succeeded is only logged.
            if (!String.IsNullOrEmpty(winHttpProxy))
            {
                bool success = ProxyHelper.SetInternetExplorerProxy(winHttpProxy);
                @params.Context.Logger.Log(String.Format("Attempted to set browser proxy to {0}; success = {1}", winHttpProxy, success), SeverityLevel.Information);
            }

            webBrowserHostUIHandler = new WebBrowserHostUIHandler(webBrowser);
            webBrowserHostUIHandler.IsWebBrowserContextMenuEnabled = false;
            webBrowserHostUIHandler.Flags |= HostUIFlags.DPI_AWARE;
            webBrowserHostUIHandler.Flags |= HostUIFlags.ENABLE_INPLACE_NAVIGATION;
            webBrowserHostUIHandler.Flags |= HostUIFlags.DIALOG;
            webBrowserHostUIHandler.Flags |= HostUIFlags.USE_WINDOWLESS_SELECTCONTROL;

            webBrowser.AllowDrop = false;
            // Exposes the handler to page script, bound to this control and the user's SID; its
            // public methods are the calls the page can make.
            webBrowser.ObjectForScripting = new JavaScriptHandler(this, @params.Context.Sid, @params.Context);
            webBrowser.Visibility = Visibility.Visible;

            UserData userData = UserDirectory.GetUserData(@params.Context.Sid);
            // A stored locale is applied before the template is rendered and the resource set is
            // read, so VAR_LOCALE and the I18N strings below come out in that language.
            if (userData != null && !String.IsNullOrEmpty(userData.Locale))
            {
                CultureInfo newCulture = CultureInfo.GetCultureInfoByIetfLanguageTag(userData.Locale);
                CultureInfo.CurrentCulture = newCulture;
                Properties.Resources.Culture = newCulture;
            }

            Template template = DotLiquid.Template.Parse(Properties.Resources.iframe);
            var iframeOptions = new Dictionary<string, object>();
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            // Only logon and workstation unlock count as U2F scenarios; every other usage scenario
            // renders VAR_U2F as false.
            bool isU2F = @params.Context.UsageScenario == UsageScenario.Logon || @params.Context.UsageScenario == UsageScenario.UnlockWorkstation;

            iframeOptions.Add("VAR_LOCALE", CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant());
            // The configuration flag overrides the user's choice. Otherwise the saved preference
            // is used, and a user with no stored data gets false.
            if (@params.Context.Configuration.ForceAutoPush)
            {
                iframeOptions.Add("VAR_AUTO_PUSH", "true");
            }
            else
            {
                iframeOptions.Add("VAR_AUTO_PUSH", userData == null ? "false" : userData.AutoPush ? "true" : "false");
            }
            iframeOptions.Add("VAR_REQUEST_TOKEN", @params.Context.RequestToken);
            iframeOptions.Add("VAR_API_HOSTS", BuildApiHostsJson(@params.Context.Configuration.ApiHosts));
            iframeOptions.Add("VAR_APPLICATION_ID", @params.Context.Configuration.ApplicationId);
            iframeOptions.Add("VAR_SOURCE", assemblyName.Name);
            iframeOptions.Add("VAR_VERSION", assemblyName.Version.ToString());
            iframeOptions.Add("VAR_U2F", isU2F ? "true" : "false");

            // Each string resource whose key starts with I18N_ONLINE_IFRAME goes into the template
            // under its own key, read for the current culture with parent cultures tried.
            var resourceSet = Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);
            foreach (System.Collections.DictionaryEntry resource in resourceSet)
            {
                if (resource.Key.ToString().StartsWith("I18N_ONLINE_IFRAME"))
                {
                    iframeOptions.Add(resource.Key.ToString(), resource.Value.ToString());
                }
            }

            // The font bytes are passed to the template as Base64 text.
            iframeOptions.Add("ASSET_FONT_OPEN_SANS_NORMAL_B64", Convert.ToBase64String(Properties.Resources.OpenSansNormal));

            webBrowser.NavigateToString(template.Render(Hash.FromDictionary(iframeOptions)));
        }

        /// <summary>
        /// Returns a JSON array of the hosts, moving the preferred host recorded by
        /// IframeLoadSuccess to the front when it is in the list. With hosts [a,b,c] and preferred
        /// b the result is ["b","a","c"]; with no preferred host, or one not in the list, the
        /// configured order is kept.
        /// </summary>
        private string BuildApiHostsJson(List<string> apiHosts)
        {
            string preferred = AlvoNexClient.PreferredApiHost;
            var ordered = (preferred != null && apiHosts.Contains(preferred))
                ? Enumerable.Concat(new[] { preferred }, apiHosts.Where(h => h != preferred))
                : (IEnumerable<string>)apiHosts;
            return "[" + string.Join(",", ordered.Select(h => "\"" + h + "\"")) + "]";
        }

        /// <summary>
        /// Hands off to offline sign-in with the same window, configuration, user and scenario. It
        /// runs when the page calls LoginOffline.
        /// </summary>
        private void FallbackToOfflineMode()
        {
            new AuthenticationHelper().AuthenticateOffline(@params.MainWindow, @params.Context.Configuration, @params.Context.Sid, @params.Username, @params.Context.UsageScenario, @params.IsRemote);
        }

        /// <summary>
        /// A null token ends the dialog with false, before any server call or change to user data.
        /// </summary>
        private void Finalize(string responseToken)
        {
            if (responseToken == null)
            {
                @params.MainWindow.FinishWithResult(false);
                return;
            }

            try
            {
                UserData userData = UserDirectory.GetUserData(@params.Context.Sid);
                // A new online salt is stored before the device hash is computed, because the hash
                // is derived from it. The hash is computed only when a remembered-device session
                // is requested; otherwise null is sent.
                userData.RememberedDevicesOnlineSalt = Utils.Random.RandomSalt();

                AlvoNexApplicationClient.DeleteTransactionResponse deleteTransactionResponse = AuthenticationHelper.DeleteTransaction(
                                    @params.Context.Configuration,
                                    @params.AlvoNexApplicationClient,
                                    @params.CreateTransactionResponse,
                                    @params.Context.Sid,
                                    @params.Username,
                                    @params.ShouldCreateRememberedDeviceSession,
                                    @params.ShouldCreateRememberedDeviceSession ? RememberedDevicesEnvironment.GetDeviceHash(
                                        @params.Context.Configuration,
                                        @params.Context.Logger,
                                        userData.RememberedDevicesOnlineSalt
                                    ) : null
                                );

                UserOfflinePolicy userOfflinePolicy = UserOfflinePolicy.CreateFromDeleteTransactionResponse(deleteTransactionResponse, @params.Context.Sid, @params.Context.Logger);

                // A policy built from the response replaces the stored one. When none can be
                // built, the stored policy is deleted, so no earlier offline policy outlives an
                // online sign-in.
                if (userOfflinePolicy != null)
                {
                    UserDirectory.SetOfflinePolicy(@params.Context.Sid, userOfflinePolicy);
                }
                else
                {
                    UserDirectory.DeleteOfflinePolicy(@params.Context.Sid);
                }

                // The offline salt is renewed and the offline device hash and its time are cleared
                // along with the new session id, all written in one SetData call.
                userData.RememberedDeviceSessionId = deleteTransactionResponse.rememberedDeviceSessionId;
                userData.RememberedDevicesOfflineSalt = Utils.Random.RandomSalt();
                userData.RememberedDevicesOfflineDeviceHashDateTime = null;
                userData.RememberedDevicesOfflineDeviceHash = null;

                UserDirectory.SetData(@params.Context.Sid, userData);

                @params.Context.Logger.Log("User " + @params.Username + " was authenticated online", SeverityLevel.Information);

                // Success is reported only after user data is saved; an exception anywhere above
                // skips this and ends with false.
                @params.MainWindow.FinishWithResult(true);
            }
            catch (AggregateException e)
            {
                // Flattening unwraps nested aggregates so each inner exception is logged on its
                // own line.
                string aggregateOfErrors = string.Join("\n", e.Flatten().InnerExceptions.Select(inner => inner.ToString()).ToArray());
                @params.Context.Logger.Log("Error deleting transaction for user " + @params.Username + ": " + aggregateOfErrors, SeverityLevel.Error);
                @params.MainWindow.FinishWithResult(false);
            }
            catch (Exception e)
            {
                @params.Context.Logger.Log(string.Format("Error deleting transaction for user {0}: {1}", @params.Username, e), SeverityLevel.Error);
                @params.MainWindow.FinishWithResult(false);
            }
        }

        /// <summary>
        /// COM-visible so the embedded browser can hand it to page script as the scripting object.
        /// </summary>
        [ComVisible(true)]
        public class JavaScriptHandler
        {
            private string sid;
            private OnlineAuthenticationUserControl authenticationUserControl;
            private OnlineAuthenticationContext context;

            public JavaScriptHandler(OnlineAuthenticationUserControl authenticationUserControl, string sid, OnlineAuthenticationContext context)
            {
                this.authenticationUserControl = authenticationUserControl;
                this.sid = sid;
                this.context = context;
            }

            public void Log(string message)
            {
                context.Logger.Log(message, SeverityLevel.Information);
            }

            public void IframeLoadSuccess(string host)
            {
                context.Logger.Log("Iframe loaded successfully from host " + host, SeverityLevel.Information);
                // Records the host the page loaded from; BuildApiHostsJson and the FIDO window
                // read this value for host order, the relying-party check and the origin.
                AlvoNexClient.PreferredApiHost = host;
            }

            public void LoginOffline()
            {
                authenticationUserControl.FallbackToOfflineMode();
            }

            public void HandleResponseToken(string responseToken)
            {
                authenticationUserControl.Finalize(responseToken);
            }

            /// <summary>
            /// Read, change and write back, so the user's other stored fields keep their values.
            /// </summary>
            public void SetAutoPush(bool autoPush)
            {
                UserData userData = UserDirectory.GetUserData(sid);
                userData.AutoPush = autoPush;
                UserDirectory.SetData(sid, userData);
            }

            public void SetLocale(string locale)
            {
                // Picks the first neutral culture whose two-letter code matches, ignoring case, so
                // "FR" selects French. First throws when no neutral culture has that code, and
                // then nothing is saved.
                CultureInfo newCulture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).First(c =>
                    c.TwoLetterISOLanguageName.Equals(locale, StringComparison.InvariantCultureIgnoreCase)
                );

                UserData userData = UserDirectory.GetUserData(sid);
                userData.Locale = newCulture.TwoLetterISOLanguageName;
                UserDirectory.SetData(sid, userData);

                // The new culture applies to resources read from now on; the page already rendered
                // is not rebuilt here.
                CultureInfo.CurrentCulture = newCulture;
                Properties.Resources.Culture = newCulture;
            }

            public void ExternalU2FAuthenticationPrompt(string u2fTokenId, string apiType)
            {
                // The window is created and shown through the control's dispatcher, so it runs on
                // the thread that owns the control.
                authenticationUserControl.Dispatcher.Invoke(() =>
                {
                    OnlineFidoAuthenticationWindow fidoAuthenticationWindow = new OnlineFidoAuthenticationWindow(context, u2fTokenId, apiType);
                    fidoAuthenticationWindow.Owner = authenticationUserControl.@params.MainWindow;
                    // Success passes the window's response token to Finalize. A timeout or any
                    // other result calls the matching page script function instead, and the dialog
                    // stays open.
                    fidoAuthenticationWindow.OnSubmitResult = result =>
                    {
                        if (result == Result.Success)
                        {
                            authenticationUserControl.Finalize(fidoAuthenticationWindow.ResponseToken);
                        }
                        else if (result == Result.Timeout)
                        {
                            authenticationUserControl.webBrowser.InvokeScript("externalU2FAuthenticationTimeout");
                        }
                        else
                        {
                            authenticationUserControl.webBrowser.InvokeScript("externalU2FAuthenticationError");
                        }
                    };
                    fidoAuthenticationWindow.Show();
                });
            }
        }

        public class Params
        {
            public MainWindow MainWindow { get; set; }
            public OnlineAuthenticationContext Context { get; set; }
            public AlvoNexApplicationClient AlvoNexApplicationClient { get; set; }
            public AlvoNexApplicationClient.CreateTransactionResponse CreateTransactionResponse { get; set; }
            public string Username { get; set; }
            public bool ShouldCreateRememberedDeviceSession { get; set; }
            public bool IsRemote { get; set; }
        }
    }
}
