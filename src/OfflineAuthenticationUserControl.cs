/*
 * Shows an offline sign-in page in a hosted web browser and checks the second factor the user
 * enters there against a per-user offline policy kept in the user directory. UpdateDisplay builds
 * the list of methods the policy allows, creates fresh QR passcodes and a fresh passcode-grid
 * challenge, fills a DotLiquid template with assets, translated strings and these values, and
 * loads the result as a string. Page script calls the nested JavaScriptHandler, whose methods
 * re-read the policy, verify the answer, save the updated counters and answer OK, RETRY or
 * FORBIDDEN. On success Finalize resets remembered-device data and reports the outcome to the main
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using DotLiquid;
using TelveTec.Authentication;
using TelveTec.Properties;
using TelveTec.User;
using TelveTec.Utils;
using Newtonsoft.Json;
using OtpNet;
using Org.BouncyCastle.Utilities.Encoders;
using Totp = OtpNet.Totp;
using System.Windows;
using AlvoNex.Util;
using AlvoNex.Util.Logger;
using System.Windows.Media;


namespace TelveTec
{
    public class OfflineAuthenticationUserControl : AuthenticationUserControl
    {
        /// <summary>
        /// Software token codes change every 30 seconds.
        /// </summary>
        private const int SoftwareTokenTimeStep = 30;
        private const int SoftwareTokenOtpSize = 6;
        /// <summary>
        /// Number of time steps accepted before and after the current one; with the 30-second
        /// software step that is 10 × 30 = 300 seconds either way.
        /// </summary>
        private const int TimeStepMargin = 10;

        private readonly Params _params;
        private WebBrowserHostUIHandler webBrowserHostUIHandler;
        /// <summary>
        /// Maps each offline token id to the passcode put into its QR image. UpdateDisplay replaces
        /// it with a new map on every render, so a code from an earlier render stops matching once
        /// the page is redrawn.
        /// </summary>
        private Dictionary<string, string> qrPasscodesDictionary;
    
        public OfflineAuthenticationUserControl(Params @params)
        {
            _params = @params;

            // Hosting options for the embedded browser: no context menu, plus DPI awareness,
            // in-place navigation, dialog behaviour and windowless select controls.
            webBrowserHostUIHandler = new WebBrowserHostUIHandler(webBrowser);
            webBrowserHostUIHandler.IsWebBrowserContextMenuEnabled = false;
            webBrowserHostUIHandler.Flags |= HostUIFlags.DPI_AWARE;
            webBrowserHostUIHandler.Flags |= HostUIFlags.ENABLE_INPLACE_NAVIGATION;
            webBrowserHostUIHandler.Flags |= HostUIFlags.DIALOG;
            webBrowserHostUIHandler.Flags |= HostUIFlags.USE_WINDOWLESS_SELECTCONTROL;

            webBrowser.AllowDrop = false;
            webBrowser.Visibility = System.Windows.Visibility.Visible;
            // Set before the first render so the page's script can call this handler's public
            // methods as soon as it loads.
            webBrowser.ObjectForScripting = new JavaScriptHandler(@params.Context, this);
            UpdateDisplay();
        }

        /// <summary>
        /// One sign-in option offered to the page; UpdateDisplay serializes the list of these to
        /// JSON for the template.
        /// </summary>
        private interface AuthenticationMethod
        {
            [JsonProperty(PropertyName = "type")] string Type { get; } 
            [JsonProperty(PropertyName = "id")] string Id { get; }
            [JsonProperty(PropertyName = "data")] Dictionary<object, object> Data { get; }
        }

        /// <summary>
        /// The fixed options carry no data; each read of Data returns a new empty dictionary.
        /// </summary>
        private class BypassAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data => new Dictionary<object, object>(); 
            public string Id => "offline-bypass";
            public string Type => "offline-bypass";
        }

        private class SoftwareTokenAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data => new Dictionary<object, object>(); 
            public string Id => "software-token";
            public string Type => "software-token";
        }

        private class FidoAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data => new Dictionary<object, object>(); 
            public string Id => "fido";
            public string Type => "fido";
        }

        private class PasscodeGridAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data => new Dictionary<object, object>(); 
            public string Id => "passcode-grid";
            public string Type => "passcode-grid";
        }

        private class HardwareTokenAuthenticationMethod : AuthenticationMethod
        {
            public Dictionary<object, object> Data => new Dictionary<object, object>(); 
            public string Id => "hardware-token";
            public string Type => "hardware-token";
        }

        /// <summary>
        /// QR option whose id is the offline token id that AuthenticateQRPasscode later looks up,
        /// and whose Data holds the base64 PNG under "image".
        /// </summary>
        private class QRAuthenticationMethod : AuthenticationMethod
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

            public Dictionary<object, object> Data => data;
            public string Id => id;
            public string Type => "offline-qr-code";
        }

        /// <summary>
        /// Visible to COM so the hosted page's script can call its public methods. Each
        /// authenticate method answers OK on success, RETRY after a wrong answer that still leaves
        /// the policy permitted, and FORBIDDEN otherwise.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class JavaScriptHandler
        {
            private const string ResultOK = "OK";
            private const string ResultRetry = "RETRY";
            private const string ResultForbidden = "FORBIDDEN";

            private readonly OfflineAuthenticationContext context;
            private readonly OfflineAuthenticationUserControl authenticationUserControl;

            /// <summary>
            /// Holds the latest FIDO window; each BeginAuthenticateFido call replaces it.
            /// </summary>
            private OfflineFidoAuthenticationWindow offlineFidoAuthenticationWindow;

            public JavaScriptHandler(OfflineAuthenticationContext context, OfflineAuthenticationUserControl authenticationUserControl)
            {
                this.context = context;
                this.authenticationUserControl = authenticationUserControl;
            }

            /// <summary>
            /// All whitespace is stripped first, so "123 456" is checked as "123456". The policy is
            /// re-read from the directory and must exist, be permitted now and have QR enabled; if
            /// not, the answer is FORBIDDEN and no counter changes.
            /// </summary>
            public string AuthenticateQRPasscode(string id, string passcode) {
                passcode = Regex.Replace(passcode, @"\s+", "");
                UserOfflinePolicy offlinePolicy = UserDirectory.GetOfflinePolicy(authenticationUserControl._params.Context.Sid);
                if(offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsQrEnabled) {
                    
                    // id exists in QR key mapping in memory that the user control has
                    if(authenticationUserControl.qrPasscodesDictionary.ContainsKey(id) 
                        && authenticationUserControl.qrPasscodesDictionary[id] == passcode) {
                        // On success the success count rises, the failure streak resets to zero,
                        // the policy is saved, and only then does Finalize end the sign-in.
                        offlinePolicy.SuccessfulAuthenticationCount += 1L;
                        offlinePolicy.InvalidAuthenticationCount = 0L;
                        UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                        this.authenticationUserControl.Finalize(true);
                        return ResultOK;
                    } else {
                        // An unknown id or a wrong passcode counts as a failed try. The count is
                        // saved first, then IsPermitted is checked again with it, so a try that
                        // leaves the policy no longer permitted answers FORBIDDEN instead of
                        // RETRY.
                        offlinePolicy.InvalidAuthenticationCount += 1L;
                        UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                        if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                        {
                            return ResultForbidden;
                        }

                        return ResultRetry;
                    }
                } else {
                    return ResultForbidden;
                }
            }

            /// <summary>
            /// Same flow as the QR check, but the entered code is matched against the policy's
            /// stored bypass codes.
            /// </summary>
            public string AuthenticateBypassCode(string bypassCode)
            {
                bypassCode = Regex.Replace(bypassCode, @"\s+", "");
                var offlinePolicy = UserDirectory.GetOfflinePolicy(authenticationUserControl._params.Context.Sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsBypassEnabled)
                {
                    // RemoveAll deletes every stored copy of the entered code and returns how many
                    // it removed. Any count above zero is a match, and the save below persists the
                    // removal, so a bypass code works once.
                    if (offlinePolicy.OfflineBypassCodes.RemoveAll(code => code == bypassCode) > 0)
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1L;
                        offlinePolicy.InvalidAuthenticationCount = 0L;
                        UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                        this.authenticationUserControl.Finalize(true);
                        return ResultOK;
                    }

                    // Failed try: counted, saved, then the permit check is repeated as in the QR
                    // case.
                    offlinePolicy.InvalidAuthenticationCount += 1L;
                    UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }

                    return ResultRetry;
                }

                return ResultForbidden;
            }

            public string AuthenticateSoftwareToken(string passcode)
            {   
                passcode = Regex.Replace(passcode, @"\s+", "");
                var offlinePolicy = UserDirectory.GetOfflinePolicy(authenticationUserControl._params.Context.Sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsSoftwareTokenEnabled)
                {     
                    // CheckSoftwareTokenOTP may advance the policy's last used time step. Both
                    // branches below save the policy, so that change is kept even when the method
                    // returns false.
                    if (this.CheckSoftwareTokenOTP(offlinePolicy, passcode))
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1L;
                        offlinePolicy.InvalidAuthenticationCount = 0L;
                        UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                        this.authenticationUserControl.Finalize(true);
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1L;
                    UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }

                    return ResultRetry;
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Same flow for hardware tokens; an exception thrown by CheckHardwareTokenOTP for an
            /// unknown token type leaves this method uncaught.
            /// </summary>
            public string AuthenticateHardwareToken(string passcode)
            {
                passcode = Regex.Replace(passcode, @"\s+", "");
                var offlinePolicy = UserDirectory.GetOfflinePolicy(authenticationUserControl._params.Context.Sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsHardwareTokenEnabled)
                {     
                    if (this.CheckHardwareTokenOTP(offlinePolicy, passcode))
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1L;
                        offlinePolicy.InvalidAuthenticationCount = 0L;
                        UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                        this.authenticationUserControl.Finalize(true);
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1L;
                    UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }

                    return ResultRetry;
                }

                return ResultForbidden;
            }

            /// <summary>
            /// Returns OK as soon as the FIDO window is open; the real outcome arrives later
            /// through OnSubmitResult, not as this return value.
            /// </summary>
            public string BeginAuthenticateFido()
            {
                // Dispatcher.Invoke runs the window setup on the control's dispatcher thread and
                // blocks the caller until that finishes.
                authenticationUserControl.Dispatcher.Invoke(() =>
                {
                    offlineFidoAuthenticationWindow = new OfflineFidoAuthenticationWindow(context);
                    offlineFidoAuthenticationWindow.Owner = authenticationUserControl._params.MainWindow;
                    // The callback decides the result: success still needs the policy, re-read at
                    // that moment, to be permitted with U2F enabled; any other outcome calls the
                    // page's externalU2FAuthenticationError function.
                    offlineFidoAuthenticationWindow.OnSubmitResult = result =>
                    {
                        if (result == Result.Success)
                        {
                            var offlinePolicy = UserDirectory.GetOfflinePolicy(authenticationUserControl._params.Context.Sid);
                            if (offlinePolicy != null && 
                                offlinePolicy.IsPermitted(DateTime.UtcNow) &&
                                offlinePolicy.IsU2FEnabled)
                            {
                                // Unlike the typed methods, a failed FIDO result changes no
                                // counter; only success updates and saves the policy.
                                offlinePolicy.SuccessfulAuthenticationCount += 1L;
                                offlinePolicy.InvalidAuthenticationCount = 0L;
                                UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                                this.authenticationUserControl.Finalize(true);
                                return;
                            }
                            // The policy no longer permits it: shown to the page as a failure.
                            authenticationUserControl.webBrowser.InvokeScript("externalU2FAuthenticationError");
                        }
                        else
                        {
                            authenticationUserControl.webBrowser.InvokeScript("externalU2FAuthenticationError");
                        }
                    };
                    
                    // Show is non-modal, so Invoke returns right after the window opens.
                    offlineFidoAuthenticationWindow.Show();
                });
                return ResultOK;
            }

            public string AuthenticatePasscodeGrid(string passcodeGridChallengeResponse)
            {
                // Whitespace is stripped, then the same policy gate applies, this time requiring
                // the passcode grid to be enabled.
                passcodeGridChallengeResponse = Regex.Replace(passcodeGridChallengeResponse, @"\s+", "");
                var offlinePolicy = UserDirectory.GetOfflinePolicy(authenticationUserControl._params.Context.Sid);
                if (offlinePolicy != null && offlinePolicy.IsPermitted(DateTime.UtcNow) && offlinePolicy.IsPasscodeGridEnabled)
                {     
                    // A correct answer clears the stored challenge inside
                    // CheckPasscodeGridChallengeResponse, and the save below persists that, so one
                    // challenge cannot be answered twice. After a wrong answer the challenge stays
                    // until it expires.
                    if (CheckPasscodeGridChallengeResponse(offlinePolicy, passcodeGridChallengeResponse))
                    {
                        offlinePolicy.SuccessfulAuthenticationCount += 1L;
                        offlinePolicy.InvalidAuthenticationCount = 0L;
                        UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                        this.authenticationUserControl.Finalize(true);
                        return ResultOK;
                    }

                    offlinePolicy.InvalidAuthenticationCount += 1L;
                    UserDirectory.SetOfflinePolicy(authenticationUserControl._params.Context.Sid, offlinePolicy);
                    if (!offlinePolicy.IsPermitted(DateTime.UtcNow))
                    {
                        return ResultForbidden;
                    }

                    return ResultRetry;
                }
                return ResultForbidden;
            }

            /// <summary>
            /// Builds a SHA-1 TOTP from the hex-decoded seed with 30-second steps and 6 digits,
            /// accepts a match up to 10 steps either side, and refuses any step not later than the
            /// last one used. Example: last step 1000 and the code matches step 1003, so it passes
            /// and 1003 is stored; entering the same code again matches 1003, which is not greater,
            /// so it fails.
            /// </summary>
            public bool CheckSoftwareTokenOTP(UserOfflinePolicy offlinePolicy, string otp)
            {
                var totp = new Totp(Hex.Decode(offlinePolicy.SoftwareTokenSeed), SoftwareTokenTimeStep, OtpHashMode.Sha1, SoftwareTokenOtpSize, null);
                var verificationWindow = new VerificationWindow(TimeStepMargin, TimeStepMargin);
                long timeStepMatched;
                bool isValid = totp.VerifyTotp(otp, out timeStepMatched, verificationWindow);
                bool isNewTimeStep = timeStepMatched > offlinePolicy.SoftwareTokenLastLoginTimeStep;
                if (isNewTimeStep)
                {
                    offlinePolicy.SoftwareTokenLastLoginTimeStep = timeStepMatched;
                }
                // Both conditions must hold, so a correct code from an already used or earlier
                // step is refused.
                return isValid & isNewTimeStep;
            }

            /// <summary>
            /// The token type string picks the code length, "TOTP6" giving 6 digits and "TOTP8"
            /// giving 8. Any other value throws. The step size comes from the policy, and the
            /// window and reuse rule match the software token check.
            /// </summary>
            public bool CheckHardwareTokenOTP(UserOfflinePolicy offlinePolicy, string otp)
            {
                int digits;
                switch (offlinePolicy.HardwareTokenType)
                {
                    case "TOTP6":
                        digits = 6;
                        break;
                    case "TOTP8":
                        digits = 8;
                        break;
                    default:
                        throw new InvalidEnumArgumentException(offlinePolicy.HardwareTokenType + "is not a valid hardware token type.");
                }
                var totp = new Totp(Hex.Decode(offlinePolicy.HardwareTokenSeed), offlinePolicy.HardwareTokenTimeStepInSeconds, OtpHashMode.Sha1, digits, null);
                // The margin counts steps of the policy's own size; a 60-second step would give 10
                // × 60 = 600 seconds either way.
                var verificationWindow = new VerificationWindow(TimeStepMargin, TimeStepMargin);
                long timeStepMatched;
                bool isValid = totp.VerifyTotp(otp, out timeStepMatched, verificationWindow);
                bool isNewTimeStep = timeStepMatched > offlinePolicy.HardwareTokenLastLoginTimeInSteps;
                if (isNewTimeStep)
                {
                    offlinePolicy.HardwareTokenLastLoginTimeInSteps = timeStepMatched;
                }
                return isValid & isNewTimeStep;
            }

            /// <summary>
            /// Refuses a missing grid, a missing challenge or an empty response, then an expired
            /// challenge. It decodes the stored grid and challenge and the typed response, and
            /// clears the challenge only after a correct answer.
            /// </summary>
            public bool CheckPasscodeGridChallengeResponse(UserOfflinePolicy offlinePolicy, string passcodeGridChallengeResponseString)
            {
                if (offlinePolicy.PasscodeGridGrid == null ||
                    offlinePolicy.PasscodeGridChallenge == null ||
                    string.IsNullOrEmpty(passcodeGridChallengeResponseString)
                    )
                {
                    return false;
                }

                // TsExpired is in Unix milliseconds; only an expiry earlier than now is refused,
                // so a challenge at exactly its expiry time still passes.
                if (offlinePolicy.PasscodeGridChallenge.TsExpired < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    return false;
                }

                var grid = PasscodeGridGrid.FromEncodedString(offlinePolicy.PasscodeGridGrid);
                var challenge = PasscodeGridChallenge.FromEncodedString(offlinePolicy.PasscodeGridChallenge.Challenge);
                var response = PasscodeGridChallengeResponse.FromString(passcodeGridChallengeResponseString);

                if (!VerifyChallengeResponse(grid, challenge, response))
                {
                    return false;
                }

                // This changes only the in-memory policy; the caller's SetOfflinePolicy makes it
                // stick.
                offlinePolicy.PasscodeGridChallenge = null;
                return true;
            }

            /// <summary>
            /// Requires as many responses as challenge coordinates and at least one. It then
            /// compares the first NUM_CHALLENGE_COORDINATES cell values with the responses in
            /// order, ignoring case, so a cell "a7" accepts "A7". Every pair is counted rather than
            /// stopping at the first miss, and only a full count passes.
            /// </summary>
            public bool VerifyChallengeResponse(PasscodeGridGrid grid, PasscodeGridChallenge challenge,
                PasscodeGridChallengeResponse response)
            {
                var cellsMap = grid.GetCellsMap();
                var coordinates = challenge.GetAlphanumericCoordinates();
                var responses = response.GetResponses();

                if (responses.Count != coordinates.Count || responses.Count == 0)
                {
                    return false;
                }

                int correctResponses = 0;
                for (int i = 0; i < PasscodeGridChallenge.NUM_CHALLENGE_COORDINATES; i++)
                {
                    var cellValue = cellsMap[coordinates[i]];
                    var usersResponse = responses[i];

                    int isCorrectResponse = string.Equals(cellValue, usersResponse, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    correctResponses += isCorrectResponse;
                }

                return (correctResponses == PasscodeGridChallenge.NUM_CHALLENGE_COORDINATES);
            }

            /// <summary>
            /// First throws if no neutral culture has the given two-letter name (compared ignoring
            /// case). The stored locale is that culture's own two-letter name. The re-render that
            /// follows also makes new QR passcodes and a new grid challenge, replacing the ones
            /// shown before.
            /// </summary>
            public void SetLocale(string locale)
            {
                var userData = UserDirectory.GetUserData(authenticationUserControl._params.Context.Sid);
                var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                    .First(c => c.TwoLetterISOLanguageName.Equals(locale, StringComparison.InvariantCultureIgnoreCase));

                userData.Locale = culture.TwoLetterISOLanguageName;
                UserDirectory.SetData(authenticationUserControl._params.Context.Sid, userData);

                // Update display
                authenticationUserControl.UpdateDisplay();
            }
        }

        /// <summary>
        /// Inputs for one offline sign-in, handed in by the caller of the constructor.
        /// </summary>
        public class Params
        {
            public MainWindow MainWindow { get; set; }
            public OfflineAuthenticationContext Context { get; set; }
            public UserOfflinePolicy OfflinePolicy { get; set; }
            public string Username { get; set; }

            /// <summary>
            /// Read by Finalize: creating a session stores a new device hash; when neither flag is
            /// set the stored hash is cleared.
            /// </summary>
            public bool ShouldCreateRememberedDeviceSession { get; set; }
            public bool ShouldAttemptAuthenticationWithRememberedDevices { get; set; }
        }

        /// <summary>
        /// Rebuilds the whole page from the current policy and user data, and is called again after
        /// every locale change.
        /// </summary>
        private void UpdateDisplay()
        {

            qrPasscodesDictionary = new Dictionary<string, string>();
            var authenticationMethods = new List<AuthenticationMethod>();
            var now = DateTime.UtcNow;

            // With no policy, or one not permitted now, no method is offered and the page receives
            // an empty JSON list.
            if (_params.OfflinePolicy != null && _params.OfflinePolicy.IsPermitted(now))
            {
                if (_params.OfflinePolicy.IsQrEnabled)
                {
                    foreach (var offlineToken in _params.OfflinePolicy.OfflineTokens)
                    {
                        if (!string.IsNullOrEmpty(offlineToken.PublicKey))
                        {
                            // Turns URL-safe base64 into standard base64 by mapping '-' to '+' and
                            // '_' to '/' before decoding.
                            var publicKeyBytes = System.Convert.FromBase64String(offlineToken.PublicKey.Replace("-", "+").Replace("_", "/"));
                            // A fresh passcode per token per render. It goes into the QR image
                            // together with the token id and public key bytes, and the map keeps a
                            // copy to compare with what the user types.
                            var passcode = QRCodeGenerator.GenerateOTP();
                            var encodingOptions = new ZXing.Common.EncodingOptions {
                                Height = 200, 
                                Width = 200,
                                Margin = 0
                            };
                            var qrBitmap = QRCodeGenerator.GenerateQRMessage(
                                offlineToken.Id, passcode, publicKeyBytes, encodingOptions
                            );
                            string base64QRImage;
                            // Both the bitmap and the stream are disposed once the PNG bytes have
                            // been turned into base64 text.
                            using (qrBitmap)
                            using(MemoryStream stream = new MemoryStream())
                            {
                                qrBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                base64QRImage = Convert.ToBase64String(stream.ToArray());
                            }
                            // Dictionary.Add throws if two tokens share an id.
                            this.qrPasscodesDictionary.Add(offlineToken.Id, passcode);
                            authenticationMethods.Add(new QRAuthenticationMethod(offlineToken.Id, base64QRImage));
                        }
                    }
                }

                if (_params.OfflinePolicy.IsSoftwareTokenEnabled)
                {
                    // Each enabled option is offered only when its seed or token id is present.
                    if (_params.OfflinePolicy.SoftwareTokenSeed != null)
                    {
                        authenticationMethods.Add(new SoftwareTokenAuthenticationMethod());
                    }
                }
                
                if (_params.OfflinePolicy.IsHardwareTokenEnabled)
                {
                    if (_params.OfflinePolicy.HardwareTokenSeed != null)
                    {
                        authenticationMethods.Add(new HardwareTokenAuthenticationMethod());
                    }
                }

                if (_params.OfflinePolicy.IsU2FEnabled)
                {
                    if (_params.OfflinePolicy.U2FTokenId != null)
                    {
                        authenticationMethods.Add(new FidoAuthenticationMethod());
                    }
                }

                if (_params.OfflinePolicy.IsPasscodeGridEnabled) {
                    if (_params.OfflinePolicy.PasscodeGridGrid != null) {
                        authenticationMethods.Add(new PasscodeGridAuthenticationMethod());
                        // Read from the directory again, so counts, used codes and steps saved by
                        // tries since the last render are kept in the policy saved below.
                        var offlinePolicy = _params.OfflinePolicy = UserDirectory.GetOfflinePolicy(_params.Context.Sid);
                        // Every render issues a new challenge that expires LIFESPAN after now, in
                        // Unix milliseconds. It is saved so the grid check, which re-reads the
                        // directory, compares against this same challenge.
                        offlinePolicy.PasscodeGridChallenge = new UserOfflinePolicy.GridChallenge() {
                            Challenge = AuthenticationHelper.GenerateChallenge().ToEncodedString(),
                            TsExpired = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)PasscodeGridChallenge.LIFESPAN.TotalMilliseconds
                        };
                        UserDirectory.SetOfflinePolicy(_params.Context.Sid, offlinePolicy);
                    }
                }

                if (_params.OfflinePolicy.IsBypassEnabled)
                {
                    authenticationMethods.Add(new BypassAuthenticationMethod());
                }


            }

            // A stored locale is applied to both the current culture and the resource culture, so
            // the resource lookups below use that language.
            var userData = UserDirectory.GetUserData(_params.Context.Sid);
            if (userData != null && !string.IsNullOrEmpty(userData.Locale))
            {
                var culture = CultureInfo.GetCultureInfoByIetfLanguageTag(userData.Locale);
                CultureInfo.CurrentCulture = culture;
                Properties.Resources.Culture = culture;
            }

            var template = DotLiquid.Template.Parse(Properties.Resources.offlineIframe);

            var renderingVariables = new Dictionary<string, object>();

            // The CSS goes in as text; the script, images and font go in as base64, so the
            // rendered string itself carries them.
            renderingVariables["ASSET_EXT_CSS"] = Properties.Resources.offlineIframeExtCss;
            renderingVariables["ASSET_EXT_JS_B64"] =
                System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Properties.Resources.offlineIframeExtJs));
            renderingVariables["ASSET_IMG_LOGO_B64"] =
                System.Convert.ToBase64String(Properties.Resources.offlineIframeLogo_png);
            renderingVariables["ASSET_IMG_SPINNER_B64"] =
                System.Convert.ToBase64String(Properties.Resources.offlineIframeSpinner_gif);
            renderingVariables["ASSET_IMG_ICON_DANGER_B64"] =
                System.Convert.ToBase64String(Properties.Resources.offlineIframeDanger_png);
            renderingVariables["ASSET_FONT_OPEN_SANS_NORMAL_B64"] = System.Convert.ToBase64String(Properties.Resources.OpenSansNormal);
            // Every resource string whose key starts with I18N_OFFLINE_IFRAME becomes a template
            // variable under its own key.
            var resourceSet = Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);
            foreach (System.Collections.DictionaryEntry resource in resourceSet)
            {
                if (resource.Key.ToString().StartsWith("I18N_OFFLINE_IFRAME"))
                {
                    renderingVariables[resource.Key.ToString()] = resource.Value.ToString();
                }
            }
            // Without a policy both values are null and fall back below to 0 and an empty string.
            var offlineAuthenticationDaysRemaining = _params.OfflinePolicy?.GetOfflineAuthenticationDaysRemaining(now);
            string offlineAuthenticationExpirationWarning =
                _params.OfflinePolicy?.GetOfflineAuthenticationExpirationDateTime(now, Properties.Resources.I18N_OFFLINE_IFRAME_OFFLINE_AUTHENTICATION_EXPIRATION_WARNING);
            // Machine name and configured id joined by a hyphen, e.g. "PC1" and "abc" give
            // "PC1-abc".
            renderingVariables["VAR_MACHINE_IDENTIFIER"] = $"{Environment.MachineName}-{_params.Context.Configuration.MachineId}";
            renderingVariables["VAR_LOCALE"] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant();
            renderingVariables["VAR_IS_OFFLINE_AUTHENTICATION_AVAILABLE"] = _params.OfflinePolicy != null && _params.OfflinePolicy.IsOfflineAuthenticationAvailable(now);
            renderingVariables["VAR_OFFLINE_AUTHENTICATION_DAYS_REMAINING"] = offlineAuthenticationDaysRemaining ?? 0L;
            renderingVariables["VAR_OFFLINE_AUTHENTICATION_EXPIRATION_WARNING"] = offlineAuthenticationExpirationWarning ?? "";
            // Options appear in a fixed order: QR codes, software token, hardware token, FIDO,
            // passcode grid, bypass.
            renderingVariables["VAR_AUTHENTICATION_METHODS"] = Newtonsoft.Json.JsonConvert.SerializeObject(authenticationMethods);

            // The page gets the redacted serial number only when one is stored, otherwise an empty
            // string.
            if (_params.OfflinePolicy != null && !String.IsNullOrEmpty(_params.OfflinePolicy.PasscodeGridSerialNumber)) {
                renderingVariables["VAR_PASSCODE_GRID_SERIAL_NUMBER"] = _params.OfflinePolicy.GetRedactedSerialNumber();
            } else {
                renderingVariables["VAR_PASSCODE_GRID_SERIAL_NUMBER"] = "";
            }

            // Challenge coordinates go to the page as a JSON array, or as "[]" when no challenge
            // is stored.
            if (_params.OfflinePolicy != null && _params.OfflinePolicy.PasscodeGridChallenge != null)
            {
                renderingVariables["VAR_PASSCODE_GRID_CHALLENGE"] = JsonConvert.SerializeObject(
                    PasscodeGridChallenge.FromEncodedString(_params.OfflinePolicy.PasscodeGridChallenge.Challenge)
                        .GetAlphanumericCoordinates());
            }
            else
            {
                renderingVariables["VAR_PASSCODE_GRID_CHALLENGE"] = JsonConvert.SerializeObject(Array.Empty<string>());
            }
            // Rendering with the filled variables and loading the result as a string replaces
            // whatever page was shown before.
            webBrowser.NavigateToString(template.Render(Hash.FromDictionary(renderingVariables)));
        }

        /// <summary>
        /// Shown callers pass true only after the policy has been saved. For false only the main
        /// window is told.
        /// </summary>
        private void Finalize(bool didAuthenticate)
        {
            if (didAuthenticate)
            {
                var userData = UserDirectory.GetUserData(_params.Context.Sid);
                
                userData.RememberedDeviceSessionId = null;
                // Every successful sign-in drops the remembered session id and draws new online
                // and offline salts.
                userData.RememberedDevicesOnlineSalt = Utils.Random.RandomSalt();
                userData.RememberedDevicesOfflineSalt = Utils.Random.RandomSalt();
                
                if (_params.ShouldCreateRememberedDeviceSession)
                {
                    // The device hash uses the new offline salt set above, so this step has to
                    // follow the salt change.
                    userData.RememberedDevicesOfflineDeviceHashDateTime = DateTime.UtcNow;
                    userData.RememberedDevicesOfflineDeviceHash = RememberedDevicesEnvironment.GetDeviceHash(_params.Context.Configuration, _params.Context.Logger, userData.RememberedDevicesOfflineSalt);
                }
                
                // When remembered devices are neither tried nor created, the stored hash and its
                // time are cleared.
                if (!_params.ShouldAttemptAuthenticationWithRememberedDevices && !_params.ShouldCreateRememberedDeviceSession)
                {
                    userData.RememberedDevicesOfflineDeviceHashDateTime = null;
                    userData.RememberedDevicesOfflineDeviceHash = null;
                }
                
                UserDirectory.SetData(_params.Context.Sid, userData);
                
                _params.Context.Logger.Log("User " + _params.Username + " was authenticated offline", SeverityLevel.Information);

            }
            
            // The main window always gets the result, whatever the branch above did.
            _params.MainWindow.FinishWithResult(didAuthenticate);
        }
    }
}
