/*
 * Shows a timed sign-in window where a user authenticates offline with whichever methods the
 * stored offline policy for their sid allows. Display reads that policy and the user's data,
 * builds the list of enabled methods, applies the user's locale and renders a DotLiquid template
 * into the embedded browser. For this it creates a QR image and one-time passcode per token, and a
 * fresh passcode grid challenge. Script in the page calls the nested JavaScriptHandler, whose
 * methods reload the policy, check the entered value, save the updated success and failure
 * counters, and on success set isAuthenticated and close the window. The handler and window share
 * the sid and the QR passcode map built by the latest Display call, and a one-shot timer closes
 * the window if nothing succeeds first.
 */
using DotLiquid;
using TelveTec.Authentication;
using TelveTec.User;
using TelveTec.Utils;
using AlvoNex.Util.Logger;
using Newtonsoft.Json;
using OtpNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using ZXing.Common;

namespace TelveTec
{

    public partial class OfflineAuthenticationWindow : Window
    {

        /// <summary>
        /// 180000 ms is three minutes from construction, after which the window closes whether or
        /// not the user has finished.
        /// </summary>
        private const int WindowTimeoutMillis = 180000;
        /// <summary>
        /// Software token codes change every 30 seconds and are 6 digits long; the hardware token
        /// takes its step and length from the policy instead.
        /// </summary>
        private const int SoftwareTokenTimeStep = 30;
        private const int SoftwareTokenOtpSize = 6;
        /// <summary>
        /// Number of time steps accepted on each side of the current one; with the 30-second
        /// software step this is 10 × 30 = 300 seconds early or late.
        /// </summary>
        private const int TimeStepMargin = 10;

        private OfflineAuthenticationContext context;

        /// <summary>
        /// Set to true only by JavaScriptHandler after a successful check; it stays false when the
        /// window closes by timeout or by the user.
        /// </summary>
        private bool isAuthenticated = false;

        private Logger logger;

        private Utils.WebBrowserHostUIHandler webBrowserHostUIHandler;

        private Configuration configuration;
        /// <summary>
        /// Key used for every UserDirectory read and write of the user's data and offline policy.
        /// </summary>
        private string sid;

        /// <summary>
        /// Maps each QR token Id to the one-time passcode encoded in its QR image by the latest
        /// Display call; AuthenticateQRPasscode compares entries against it.
        /// </summary>
        private Dictionary<string, string> qrPasscodesDictionary;

        /// <summary>
        /// Fires once, on a thread-pool thread, to close the window after WindowTimeoutMillis.
        /// </summary>
        private System.Timers.Timer windowTimeoutTimer;

        public bool IsAuthenticated
        {
            get
            {
                return isAuthenticated;
            }
        }

        /// <summary>
        /// The context supplies the logger, configuration and sid; the window reads policy data
        /// again from UserDirectory on every Display and every check.
        /// </summary>
        public OfflineAuthenticationWindow(OfflineAuthenticationContext context)
        {
            this.context = context;
            this.logger = context.Logger;
            this.configuration = context.Configuration;
            this.sid = context.Sid;

            InitializeComponent();

            // The Closing handler stops the timer, so a window closed early does not get a second
            // Close from the elapsed timer.
            this.Closing += OfflineAuthenticationWindow_Closing;

            windowTimeoutTimer = new System.Timers.Timer();
            windowTimeoutTimer.Elapsed += windowTimeoutTimer_Elapsed;
            windowTimeoutTimer.Interval = WindowTimeoutMillis;
            // AutoReset false makes the timer fire once, so the window is closed once rather than
            // every three minutes.
            windowTimeoutTimer.AutoReset = false;
            windowTimeoutTimer.Enabled = true;
            windowTimeoutTimer.Start();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.webBrowserHostUIHandler = new WebBrowserHostUIHandler(this.webBrowser);
            // The host UI handler turns off the browser's context menu and sets DPI awareness,
            // in-place navigation, dialog behaviour and windowless select controls.
            this.webBrowserHostUIHandler.IsWebBrowserContextMenuEnabled = false;
            this.webBrowserHostUIHandler.Flags |= (HostUIFlags.DPI_AWARE);
            this.webBrowserHostUIHandler.Flags |= (HostUIFlags.ENABLE_INPLACE_NAVIGATION);
            this.webBrowserHostUIHandler.Flags |= (HostUIFlags.DIALOG);
            this.webBrowserHostUIHandler.Flags |= (HostUIFlags.USE_WINDOWLESS_SELECTCONTROL);

            this.webBrowser.AllowDrop = false;
            this.webBrowser.Visibility = Visibility.Visible;
            // The scripting object is set before Display navigates, so the rendered page can call
            // JavaScriptHandler from the start.
            this.webBrowser.ObjectForScripting = new JavaScriptHandler(context, this);

            Display();
        }

        /// <summary>
        /// Can run again through SetLocale; each run replaces qrPasscodesDictionary with freshly
        /// generated passcodes and stores a new grid challenge, so codes and challenges shown by an
        /// earlier render stop matching.
        /// </summary>
        private void Display()
        {
            UserData userData = UserDirectory.GetUserData(sid);
            UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(sid);

            // A new dictionary is created even when the policy is missing or not permitted,
            // leaving the QR check with no entries to match.
            this.qrPasscodesDictionary = new Dictionary<string, string>();
            List<AuthenticationMethod> authenticationMethods = new List<AuthenticationMethod>();

            DateTime now = DateTime.UtcNow;
            // No method is offered unless a policy exists and IsPermitted holds now; the page is
            // still rendered, with an empty method list.
            if (offlinePolicy != null && offlinePolicy.IsPermitted(now))
            {
                if (offlinePolicy.IsQrEnabled)
                {
                    foreach (UserOfflinePolicy.OfflineToken offlineToken in offlinePolicy.OfflineTokens)
                    {
                        // Tokens without a public key are skipped and get neither a QR image nor a
                        // passcode.
                        if (!string.IsNullOrEmpty(offlineToken.PublicKey))
                        {
                            // The key is stored in URL-safe base64, so '-' and '_' are mapped back
                            // to '+' and '/' before standard decoding.
                            byte[] publicKey = Convert.FromBase64String(offlineToken.PublicKey.Replace("-", "+").Replace("_", "/"));
                            string otp = Utils.QRCodeGenerator.GenerateOTP();
                            EncodingOptions options = new EncodingOptions
                            {
                                Height = 200,
                                Width = 200,
                                Margin = 0
                            };
                            // The QR image is generated from the token Id, the new passcode and
                            // the token's public key, at 200×200 pixels with no margin.
                            using (System.Drawing.Bitmap qrBitmap = Utils.QRCodeGenerator.GenerateQRMessage(offlineToken.Id, otp, publicKey, options))
                            {
                                string image;
                                using (MemoryStream stream = new MemoryStream())
                                {
                                    // The bitmap is turned into PNG bytes and then a base64 string
                                    // so the page can show it inline as the method's image.
                                    qrBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                    image = Convert.ToBase64String(stream.ToArray());
                                }
                                // Dictionary.Add throws on a repeated key, so two tokens with the
                                // same Id stop Display at this point.
                                this.qrPasscodesDictionary.Add(offlineToken.Id, otp);
                                authenticationMethods.Add(new QRAuthenticationMethod(offlineToken.Id, image));
                            }
                        }
                    }
                }

                // Token and U2F methods are offered only when both the flag is on and the seed or
                // token id is present, since the later checks need that data.
                if (offlinePolicy.IsSoftwareTokenEnabled && offlinePolicy.SoftwareTokenSeed != null)
                {
                    authenticationMethods.Add(new SoftwareTokenAuthenticationMethod());
                }

                if (offlinePolicy.IsHardwareTokenEnabled && offlinePolicy.HardwareTokenSeed != null)
                {
                    authenticationMethods.Add(new HardwareTokenAuthenticationMethod());
                }

                if (offlinePolicy.IsU2FEnabled && offlinePolicy.U2FTokenId != null)
                {
                    authenticationMethods.Add(new FidoAuthenticationMethod());
                }

                if (offlinePolicy.IsPasscodeGridEnabled && offlinePolicy.PasscodeGridGrid != null)
                {
                    authenticationMethods.Add(new PasscodeGridAuthenticationMethod());

                    // A new challenge replaces any earlier one on every render, expiring LIFESPAN
                    // after now; for example, with a five-minute lifespan it expires at now plus
                    // 300000 ms.
                    offlinePolicy.PasscodeGridChallenge = new UserOfflinePolicy.GridChallenge()
                    {
                        Challenge = AuthenticationHelper.GenerateChallenge().ToEncodedString(),
                        TsExpired = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)PasscodeGridChallenge.LIFESPAN.TotalMilliseconds
                    };

                    // The challenge is saved right away because CheckPasscodeGridChallengeResponse
                    // reads it back from the stored policy, not from this object.
                    UserDirectory.SetOfflinePolicy(sid, offlinePolicy);
                }

                if (offlinePolicy.IsBypassEnabled)
                {
                    authenticationMethods.Add(new BypassAuthenticationMethod());
                }
            }

            // The user's saved locale becomes the current culture and the resource culture before
            // the template is filled, so the I18N strings below come from that language.
            if (userData != null && !string.IsNullOrEmpty(userData.Locale))
            {
                CultureInfo culture = CultureInfo.GetCultureInfoByIetfLanguageTag(userData.Locale);
                CultureInfo.CurrentCulture = culture;
                Properties.Resources.Culture = culture;
            }

            Template template = DotLiquid.Template.Parse(Properties.Resources.offlineIframe);
            IDictionary<string, object> contextVariables = new Dictionary<string, object>();
            contextVariables.Add("ASSET_EXT_CSS", Properties.Resources.offlineIframeExtCss);
            // The extension script is passed as base64 of its UTF-8 bytes, unlike the CSS, which
            // is inserted as plain text.
            contextVariables.Add("ASSET_EXT_JS_B64", Convert.ToBase64String(Encoding.UTF8.GetBytes(Properties.Resources.offlineIframeExtJs)));
            contextVariables.Add("ASSET_IMG_LOGO_B64", Convert.ToBase64String(Properties.Resources.offlineIframeLogo_png));
            contextVariables.Add("ASSET_IMG_SPINNER_B64", Convert.ToBase64String(Properties.Resources.offlineIframeSpinner_gif));
            contextVariables.Add("ASSET_IMG_ICON_DANGER_B64", Convert.ToBase64String(Properties.Resources.offlineIframeDanger_png));
            contextVariables.Add("ASSET_FONT_OPEN_SANS_NORMAL_B64", Convert.ToBase64String(Properties.Resources.OpenSansNormal));
            // Every resource whose key starts with I18N_OFFLINE_IFRAME is handed to the template
            // under its own key, read from the current culture's set with fallback to parent
            // cultures.
            foreach (System.Collections.DictionaryEntry x in Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true))
            {
                if (x.Key.ToString().StartsWith("I18N_OFFLINE_IFRAME"))
                {
                    contextVariables.Add(x.Key.ToString(), x.Value.ToString());
                }
            }
            // Both values are null when there is no policy; the lines below turn them into 0 and
            // an empty string for the template.
            long? offlineAuthenticationDaysRemaining = offlinePolicy?.GetOfflineAuthenticationDaysRemaining(now);
            string offlineAuthenticationExpirationWarning = offlinePolicy?.GetOfflineAuthenticationExpirationDateTime(now, Properties.Resources.I18N_OFFLINE_IFRAME_OFFLINE_AUTHENTICATION_EXPIRATION_WARNING);
            // The machine label joins the machine name and the configured machine id with a
            // hyphen.
            contextVariables.Add("VAR_MACHINE_IDENTIFIER", string.Format("{0}-{1}", Environment.MachineName, configuration.MachineId));
            contextVariables.Add("VAR_LOCALE", CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant());
            contextVariables.Add("VAR_IS_OFFLINE_AUTHENTICATION_AVAILABLE", (offlinePolicy != null) ? offlinePolicy.IsOfflineAuthenticationAvailable(now) : false);
            contextVariables.Add("VAR_OFFLINE_AUTHENTICATION_DAYS_REMAINING", offlineAuthenticationDaysRemaining.HasValue ? offlineAuthenticationDaysRemaining : 0);
            contextVariables.Add("VAR_OFFLINE_AUTHENTICATION_EXPIRATION_WARNING", (offlineAuthenticationExpirationWarning != null) ? offlineAuthenticationExpirationWarning : "");
            // The page gets the enabled methods as a JSON array built from the
            // AuthenticationMethod objects collected above.
            contextVariables.Add("VAR_AUTHENTICATION_METHODS", JsonConvert.SerializeObject(authenticationMethods));
            if (offlinePolicy != null && !string.IsNullOrEmpty(offlinePolicy.PasscodeGridSerialNumber))
            {
                // Only a redacted form of the grid serial number reaches the page.
                contextVariables.Add("VAR_PASSCODE_GRID_SERIAL_NUMBER", offlinePolicy.GetRedactedSerialNumber());
            }
            else
            {
                contextVariables.Add("VAR_PASSCODE_GRID_SERIAL_NUMBER", "");
            }

            if (offlinePolicy != null && offlinePolicy.PasscodeGridChallenge != null)
            {
                // The page receives the challenge's coordinates as a JSON list; without a
                // challenge it receives an empty JSON array.
                contextVariables.Add("VAR_PASSCODE_GRID_CHALLENGE", JsonConvert.SerializeObject(PasscodeGridChallenge.FromEncodedString(offlinePolicy.PasscodeGridChallenge.Challenge).GetAlphanumericCoordinates()));
            }
            else
            {
                contextVariables.Add("VAR_PASSCODE_GRID_CHALLENGE", JsonConvert.SerializeObject(System.Array.Empty<string>()));
            }

            this.webBrowser.NavigateToString(template.Render(Hash.FromDictionary(contextVariables)));
        }

        /// <summary>
        /// Stopping and closing the timer releases it, so its Elapsed handler no longer runs once
        /// the window is closing.
        /// </summary>
        private void OfflineAuthenticationWindow_Closing(object sender, CancelEventArgs e)
        {
            windowTimeoutTimer.Stop();
            windowTimeoutTimer.Close();
        }

        /// <summary>
        /// Lets through to the browser only editing and arrow keys, Tab, Enter, digits, letters,
        /// number-pad digits and NumLock; any other key is marked handled and swallowed.
        /// </summary>
        private void webBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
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

            // A key pressed with any modifier, such as Shift+A or Ctrl+V, is blocked even if the
            // key alone is allowed.
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so Close is marshalled onto the window's
        /// dispatcher thread.
        /// </summary>
        private void windowTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() => Close());
        }

        /// <summary>
        /// COM-visible so the embedded browser's script can call its public methods as the window's
        /// scripting object; each authentication method answers "OK", "RETRY" or "FORBIDDEN".
        /// </summary>
        [ComVisible(true)]
        public class JavaScriptHandler
        {
            private const string ResultOK = "OK";
            private const string ResultRetry = "RETRY";
            private const string ResultForbidden = "FORBIDDEN";
            private OfflineAuthenticationContext context;
            private OfflineAuthenticationWindow mainOfflineWindow;
            /// <summary>
            /// Holds the FIDO window opened by the latest BeginAuthenticateFido call.
            /// </summary>
            private OfflineFidoAuthenticationWindow offlineFidoAuthenticationWindow;

            public JavaScriptHandler(OfflineAuthenticationContext context, OfflineAuthenticationWindow mainOfflineWindow)
            {
                this.context = context;
                this.mainOfflineWindow = mainOfflineWindow;
            }

            /// <summary>
            /// Strips all whitespace from the entry, reloads the policy and requires it to be
            /// permitted with QR enabled. The passcode must equal the one generated for this token
            /// Id by the latest Display. A match counts a success, clears the invalid count, saves
            /// and closes the window. A mismatch or unknown Id counts one invalid attempt and
            /// saves.
            /// </summary>
            public string AuthenticateQRPasscode(string id, string passcode)
            {
                passcode = Regex.Replace(passcode, "\\s+", "");
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(mainOfflineWindow.sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsQrEnabled)
                {
                    if (mainOfflineWindow.qrPasscodesDictionary.ContainsKey(id) && mainOfflineWindow.qrPasscodesDictionary[id] == passcode)
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1;
                        offlinePolicy.InvalidAuthenticationCount = 0;
                        UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);
                        mainOfflineWindow.isAuthenticated = true;
                        mainOfflineWindow.Close();
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1;
                    UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);

                    // IsPermitted is checked again after the invalid count has been raised and
                    // saved, so the answer reflects the updated policy: FORBIDDEN if it no longer
                    // permits, RETRY otherwise.
                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }
                    else
                    {
                        return ResultRetry;
                    }
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Works like the QR check, but the code is matched against the policy's stored bypass
            /// codes instead of a generated passcode.
            /// </summary>
            public string AuthenticateBypassCode(string bypassCode)
            {
                bypassCode = Regex.Replace(bypassCode, "\\s+", "");
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(mainOfflineWindow.sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsBypassEnabled)
                {
                    // RemoveAll deletes every stored copy of the entered code, and the save below
                    // persists the removal, so each bypass code is accepted once.
                    if (offlinePolicy.OfflineBypassCodes.RemoveAll(code => code == bypassCode) > 0)
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1;
                        offlinePolicy.InvalidAuthenticationCount = 0;
                        UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);
                        mainOfflineWindow.isAuthenticated = true;
                        mainOfflineWindow.Close();
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1;
                    UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);

                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }
                    else
                    {
                        return ResultRetry;
                    }
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Same flow as the other checks; CheckSoftwareTokenOTP may also move the stored
            /// last-login time step, which the following save persists on both the success and the
            /// failure path.
            /// </summary>
            public string AuthenticateSoftwareToken(string passcode)
            {
                passcode = Regex.Replace(passcode, "\\s+", "");
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(mainOfflineWindow.sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsSoftwareTokenEnabled)
                {
                    if (CheckSoftwareTokenOTP(offlinePolicy, passcode))
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1;
                        offlinePolicy.InvalidAuthenticationCount = 0;
                        UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);
                        mainOfflineWindow.isAuthenticated = true;
                        mainOfflineWindow.Close();
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1;
                    UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);

                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }
                    else
                    {
                        return ResultRetry;
                    }
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Same flow as the software token check, using the hardware seed, time step and code
            /// length; an unknown hardware token type throws from CheckHardwareTokenOTP before any
            /// counter changes.
            /// </summary>
            public string AuthenticateHardwareToken(string passcode)
            {
                passcode = Regex.Replace(passcode, "\\s+", "");
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(mainOfflineWindow.sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsHardwareTokenEnabled)
                {
                    if (CheckHardwareTokenOTP(offlinePolicy, passcode))
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1;
                        offlinePolicy.InvalidAuthenticationCount = 0;
                        UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);
                        mainOfflineWindow.isAuthenticated = true;
                        mainOfflineWindow.Close();
                        return ResultOK;
                    }
                    else
                    {
                        offlinePolicy.InvalidAuthenticationCount += 1;
                        UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);

                        if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                        {
                            return ResultForbidden;
                        }
                        else
                        {
                            return ResultRetry;
                        }
                    }
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Opens the FIDO window on the UI thread, owned by this window, and answers OK as soon
            /// as it is shown; the real result arrives later through OnSubmitResult.
            /// </summary>
            public string BeginAuthenticateFido()
            {
                mainOfflineWindow.Dispatcher.Invoke(new Action(() =>
                {
                    offlineFidoAuthenticationWindow = new OfflineFidoAuthenticationWindow(context);
                    offlineFidoAuthenticationWindow.Owner = mainOfflineWindow;
                    offlineFidoAuthenticationWindow.OnSubmitResult = new Action<Result>(result =>
                    {
                        if (result == Result.Success)
                        {
                            // The policy is reloaded when the result arrives, because it may have
                            // changed while the FIDO window was open.
                            UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(mainOfflineWindow.sid);

                            if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsU2FEnabled)
                            {
                                offlinePolicy.SuccessfulAuthenticationCount += 1;
                                offlinePolicy.InvalidAuthenticationCount = 0;
                                UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);
                                mainOfflineWindow.isAuthenticated = true;
                                mainOfflineWindow.Close();
                            }
                            else
                            {
                                // A disallowed policy or a failed FIDO result is reported to the
                                // page by calling its externalU2FAuthenticationError function,
                                // without changing either counter.
                                mainOfflineWindow.webBrowser.InvokeScript("externalU2FAuthenticationError");
                            }
                        }
                        else
                        {
                            mainOfflineWindow.webBrowser.InvokeScript("externalU2FAuthenticationError");
                        }
                    });
                    offlineFidoAuthenticationWindow.Show();
                }));
                return ResultOK;
            }

            /// <summary>
            /// Strips whitespace from the grid response and applies the usual policy checks. On
            /// success the challenge was cleared inside CheckPasscodeGridChallengeResponse, and the
            /// save here persists that. On failure the challenge is kept.
            /// </summary>
            public string AuthenticatePasscodeGrid(string passcodeGridChallengeResponse)
            {
                passcodeGridChallengeResponse = Regex.Replace(passcodeGridChallengeResponse, "\\s+", "");
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(mainOfflineWindow.sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsPasscodeGridEnabled)
                {
                    if (CheckPasscodeGridChallengeResponse(offlinePolicy, passcodeGridChallengeResponse))
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1;
                        offlinePolicy.InvalidAuthenticationCount = 0;
                        UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);
                        mainOfflineWindow.isAuthenticated = true;
                        mainOfflineWindow.Close();
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1;
                    UserDirectory.SetOfflinePolicy(mainOfflineWindow.sid, offlinePolicy);

                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }
                    else
                    {
                        return ResultRetry;
                    }
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Builds a SHA-1 TOTP from the hex-decoded seed with 30-second steps and 6 digits, and
            /// accepts codes up to 10 steps either side of now. It passes only if the code verifies
            /// and its matched step is later than the last one stored. For example, after a login
            /// at step 1000, a second code from step 1000 fails, blocking reuse of the same code.
            /// </summary>
            public bool CheckSoftwareTokenOTP(UserOfflinePolicy offlinePolicy, string otp)
            {
                Totp totp = new Totp(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(offlinePolicy.SoftwareTokenSeed), SoftwareTokenTimeStep, OtpHashMode.Sha1, SoftwareTokenOtpSize);

                VerificationWindow window = new VerificationWindow(TimeStepMargin, TimeStepMargin);
                bool result = totp.VerifyTotp(otp, out long timeStepMatched, window);

                // The stored step only ever moves forward; it is updated here and saved by the
                // caller.
                bool timestepMatchedIsNew = timeStepMatched > offlinePolicy.SoftwareTokenLastLoginTimeStep;
                if (timestepMatchedIsNew)
                {
                    offlinePolicy.SoftwareTokenLastLoginTimeStep = timeStepMatched;
                }

                return result && timestepMatchedIsNew;
            }

            public bool CheckHardwareTokenOTP(UserOfflinePolicy offlinePolicy, string otp)
            {
                int hardwareTokenOtpSize;
                // The type string sets the code length: "TOTP6" gives 6 digits, "TOTP8" gives 8,
                // and any other value throws.
                switch (offlinePolicy.HardwareTokenType)
                {
                    case "TOTP6":
                        hardwareTokenOtpSize = 6;
                        break;
                    case "TOTP8":
                        hardwareTokenOtpSize = 8;
                        break;
                    default:
                        throw new InvalidEnumArgumentException($"{offlinePolicy.HardwareTokenType}is not a valid hardware token type.");
                }

                Totp totp = new Totp(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(offlinePolicy.HardwareTokenSeed), offlinePolicy.HardwareTokenTimeStepInSeconds, OtpHashMode.Sha1, hardwareTokenOtpSize);
                VerificationWindow window = new VerificationWindow(TimeStepMargin, TimeStepMargin);
                bool result = totp.VerifyTotp(otp, out long timeStepMatched, window);

                // Same replay rule as the software token, kept in a separate stored step so the
                // two tokens do not affect each other.
                bool timestepMatchedIsNew = timeStepMatched > offlinePolicy.HardwareTokenLastLoginTimeInSteps;
                if (timestepMatchedIsNew)
                {
                    offlinePolicy.HardwareTokenLastLoginTimeInSteps = timeStepMatched;
                }

                return result && timestepMatchedIsNew;
            }

            /// <summary>
            /// Fails without parsing when the grid or challenge is missing or the response is
            /// empty. It also fails when the challenge's TsExpired, in Unix milliseconds, is
            /// earlier than now. Otherwise it decodes grid, challenge and response and checks every
            /// coordinate.
            /// </summary>
            public bool CheckPasscodeGridChallengeResponse(UserOfflinePolicy offlinePolicy, string passcodeGridChallengeResponseString)
            {
                if (offlinePolicy.PasscodeGridGrid == null || offlinePolicy.PasscodeGridChallenge == null || String.IsNullOrEmpty(passcodeGridChallengeResponseString))
                {
                    return false;
                }

                // An expired challenge stays stored until a later Display replaces it.
                if (offlinePolicy.PasscodeGridChallenge.TsExpired < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    return false;
                }

                PasscodeGridGrid grid = PasscodeGridGrid.FromEncodedString(offlinePolicy.PasscodeGridGrid);
                PasscodeGridChallenge challenge = PasscodeGridChallenge.FromEncodedString(offlinePolicy.PasscodeGridChallenge.Challenge);
                PasscodeGridChallengeResponse challengeResponse = PasscodeGridChallengeResponse.FromString(passcodeGridChallengeResponseString);

                if (!VerifyChallengeResponse(grid, challenge, challengeResponse))
                {
                    return false;
                }

                // only clear the challenge if it successfully verifies, so a user can reload the page to try again.
                offlinePolicy.PasscodeGridChallenge = null;
                return true;
            }

            /// <summary>
            /// Looks up the expected value for each challenge coordinate in the grid's cell map and
            /// compares it with the response at the same position. It passes only when all
            /// NUM_CHALLENGE_COORDINATES cells match.
            /// </summary>
            public bool VerifyChallengeResponse(PasscodeGridGrid grid, PasscodeGridChallenge challenge, PasscodeGridChallengeResponse response)
            {
                IReadOnlyDictionary<string, string> gridValues = grid.GetCellsMap();
                IList<string> challengeCoordinates = challenge.GetAlphanumericCoordinates();
                IList<string> challengeResponseValues = response.GetResponses();

                // sanity checking
                if (challengeResponseValues.Count != challengeCoordinates.Count || challengeResponseValues.Count == 0)
                {
                    return false;
                }

                int correctResponses = 0;

                // for each coordinate check against grid
                for (int i = 0; i < PasscodeGridChallenge.NUM_CHALLENGE_COORDINATES; ++i)
                {
                    // The grid map indexer throws if a challenge coordinate has no cell in the
                    // grid.
                    string gridCellValue = gridValues[challengeCoordinates.ElementAt(i)];
                    string challengeResponseCellValue = challengeResponseValues.ElementAt(i);
                    // Comparison is ordinal and ignores case, so "a7" matches a cell holding "A7".
                    int currentResponseCorrect = gridCellValue.Equals(challengeResponseCellValue, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    correctResponses += currentResponseCorrect;
                }

                // All cells are compared before deciding, and one wrong cell leaves the total
                // below the required count, so the check fails.
                return correctResponses == PasscodeGridChallenge.NUM_CHALLENGE_COORDINATES;
            }

            /// <summary>
            /// Picks the first neutral culture whose two-letter code equals the requested locale
            /// ignoring case, so "FR" or "fr" both select French. First throws if none matches. The
            /// chosen code is saved to the user's data and the page is rebuilt through Display,
            /// which also issues new QR passcodes and a new grid challenge.
            /// </summary>
            public void SetLocale(string locale)
            {
                UserData userData = UserDirectory.GetUserData(mainOfflineWindow.sid);
                CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).First(c => c.TwoLetterISOLanguageName.Equals(locale, StringComparison.InvariantCultureIgnoreCase));
                userData.Locale = culture.TwoLetterISOLanguageName;
                UserDirectory.SetData(mainOfflineWindow.sid, userData);
                mainOfflineWindow.Display();
            }
        }

        /// <summary>
        /// Shape of each entry in the method list sent to the page; the JsonProperty names declare
        /// the keys type, id and data.
        /// </summary>
        interface AuthenticationMethod
        {
            [JsonProperty(PropertyName = "type")]
            string Type { get; }

            [JsonProperty(PropertyName = "id")]
            string Id { get; }

            [JsonProperty(PropertyName = "data")]
            Dictionary<object, object> Data { get; }
        }

        /// <summary>
        /// Bypass codes need no extra data; Id and Type are both "offline-bypass", and Data is a
        /// new empty dictionary on each read.
        /// </summary>
        class BypassAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data
            {
                get { return new Dictionary<object, object>(); }
            }

            public string Id
            {
                get { return "offline-bypass"; }
            }

            public string Type
            {
                get { return "offline-bypass"; }
            }
        }

        /// <summary>
        /// Software token entry with fixed Id and Type "software-token" and no data.
        /// </summary>
        class SoftwareTokenAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data
            {
                get { return new Dictionary<object, object>(); }
            }

            public string Id
            {
                get { return "software-token"; }
            }

            public string Type
            {
                get { return "software-token"; }
            }
        }

        /// <summary>
        /// FIDO entry with fixed Id and Type "fido" and no data.
        /// </summary>
        class FidoAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data
            {
                get { return new Dictionary<object, object>(); }
            }

            public string Id
            {
                get { return "fido"; }
            }

            public string Type
            {
                get { return "fido"; }
            }
        }

        /// <summary>
        /// Passcode grid entry with fixed Id and Type "passcode-grid"; the challenge itself reaches
        /// the page through VAR_PASSCODE_GRID_CHALLENGE, not through Data.
        /// </summary>
        class PasscodeGridAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data
            {
                get { return new Dictionary<object, object>(); }
            }

            public string Id
            {
                get { return "passcode-grid"; }
            }

            public string Type
            {
                get { return "passcode-grid"; }
            }
        }

        /// <summary>
        /// Hardware token entry with fixed Id and Type "hardware-token" and no data.
        /// </summary>
        class HardwareTokenAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data
            {
                get { return new Dictionary<object, object>(); }
            }

            public string Id
            {
                get { return "hardware-token"; }
            }

            public string Type
            {
                get { return "hardware-token"; }
            }
        }

        /// <summary>
        /// One entry per QR token. Id is the token Id that the page sends back to
        /// AuthenticateQRPasscode, and Data holds the base64 PNG under "image".
        /// </summary>
        class QRAuthenticationMethod : AuthenticationMethod
        {
            private string id;

            private string image;

            private Dictionary<object, object> data;

            public QRAuthenticationMethod(string id, string image)
            {
                this.id = id;
                this.image = image;

                this.data = new Dictionary<object, object>();
                this.data.Add("image", image);
            }

            public Dictionary<object, object> Data
            {
                get { return this.data; }
            }

            public string Id
            {
                get { return this.id; }
            }

            public string Type
            {
                get { return "offline-qr-code"; }
            }
        }
    }
}
