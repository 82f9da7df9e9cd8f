/*
 * Shows an offline-activation page in a WPF WebBrowser and exposes JavaScriptHandler to its script
 * as ObjectForScripting. Display renders a DotLiquid template with embedded assets, localized
 * strings and machine variables, then loads the HTML with NavigateToString. From the page,
 * CheckQRCodeAvailable fetches the user's first token, stores its public key in the user's offline
 * policy and returns a PNG QR code as base64. It also keeps a one-time password that
 * AuthenticateQRPasscode later compares against, so that check fails until a QR code has been
 * generated on the same handler. SetLocale saves a language and calls Display again; a key filter
 * limits what reaches the browser.
 */
using AlvoNex.Util.Logger;
using TelveTec.User;
using TelveTec.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DotLiquid;

namespace TelveTec
{
    /// <summary>
    ///     Interaction logic for OfflineActivationWindow.xaml
    /// </summary>
    public partial class OfflineActivationWindow
    {
        /// <summary>
        ///     Simple class exposed to the browser context for JS to call.
        /// </summary>
        [ComVisible(true)]
        public class JavaScriptHandler
        {
            /// <summary>
            /// Null until CheckQRCodeAvailable produces a QR code; each new code overwrites it, so
            /// a code from an earlier QR no longer matches.
            /// </summary>
            private string otp;
            /// <summary>
            /// Gives access to the window's configuration, sid, userId and logger, and to its Close
            /// and Display methods.
            /// </summary>
            private OfflineActivationWindow offlineActivationWindow;

            public JavaScriptHandler(OfflineActivationWindow offlineActivationWindow)
            {
                this.offlineActivationWindow = offlineActivationWindow;
            }

            /// <summary>
            ///     Called by JS to check if we should show the QR code.
            /// </summary>
            /// <returns>QR code</returns>
            public String CheckQRCodeAvailable()
            {
                // A new client is built on every call from the window's configuration.
                AlvoNexApplicationClient client = new AlvoNexApplicationClient(offlineActivationWindow.configuration.ApiHosts, offlineActivationWindow.configuration.ApplicationId, offlineActivationWindow.configuration.ApplicationApiKey, offlineActivationWindow.logger);

                // GetUserTokens throws on any status other than 200, so such failures reach the
                // script caller as exceptions.
                AlvoNexApplicationClient.GetUserTokensResponse response = client.GetUserTokens(offlineActivationWindow.userId);

                // Only the first token is used; with no tokens the method returns an empty string
                // and no QR code.
                if (response.tokens.Count > 0)
                {
                    AlvoNexApplicationClient.GetUserTokensResponse.Token token = response.tokens[0];

                    // A token without a public key also yields an empty string, and the stored
                    // policy is left untouched.
                    if (token.publicKey != null)
                    {
                        // Save the public key so we can use it next time the user is offline

                        UserOfflinePolicy userOfflinePolicy = UserDirectory.GetOfflinePolicy(offlineActivationWindow.sid);

                        // Every stored offline token whose Id matches gets the key. If none
                        // matches, the policy is still written back unchanged.
                        foreach (UserOfflinePolicy.OfflineToken ot in userOfflinePolicy.OfflineTokens)
                        {
                            if (ot.Id.Equals(token.id))
                            {
                                ot.PublicKey = token.publicKey;
                            }
                        }

                        // Persists the changed policy under the user's sid before the QR code is
                        // built.
                        UserDirectory.SetOfflinePolicy(offlineActivationWindow.sid, userOfflinePolicy);


                        // Generate one-time password and QR code

                        byte[] publicKey = Convert.FromBase64String(token.publicKey.Replace("-", "+").Replace("_", "/"));
                        // The public key was decoded just above after mapping the base64url
                        // characters '-' and '_' to '+' and '/'. This OTP goes into the QR payload
                        // and stays in the field for AuthenticateQRPasscode.
                        otp = QRCodeGenerator.GenerateOTP();

                        // Renders a 200 by 200 pixel code with no quiet-zone margin.
                        ZXing.Common.EncodingOptions options = new ZXing.Common.EncodingOptions
                        {
                            Height = 200,
                            Width = 200,
                            Margin = 0,
                        };

                        // The payload is built from the token id, the OTP and the decoded public
                        // key. Both the bitmap and the stream are disposed when the block exits,
                        // including on the return below.
                        using (Bitmap bitmap = QRCodeGenerator.GenerateQRMessage(token.id, otp, publicKey, options))
                        using (MemoryStream memoryStream = new MemoryStream())
                        {

                            // PNG bytes are written into memory and not to disk.
                            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);

                            // The PNG bytes are returned to the script as a base64 string.
                            String base64 = Convert.ToBase64String(memoryStream.ToArray());

                            return base64;
                        }

                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }

            /// <summary>
            ///     Called by JS to check user-entered passcode against OTP.
            /// </summary>
            /// <param name="passcode">User-entered OTP displayed on phone</param>
            /// <returns>"OK" if valid, "FAIL" otherwise</returns>
            public String AuthenticateQRPasscode(String passcode)
            {
                // Strips all whitespace, so "123 456" becomes "123456" before the exact,
                // case-sensitive comparison. A null passcode makes Regex.Replace throw
                // ArgumentNullException.
                passcode = Regex.Replace(passcode, @"\s+", "");

                // When no QR code was generated, otp is null, Equals returns false and the result
                // is "FAIL".
                if (passcode.Equals(otp))
                {
                    return "OK";
                }
                else
                {
                    return "FAIL";
                }
            }

            /// <summary>
            ///     Called by JS to close the window.
            /// </summary>
            public void Close()
            {
                // Closes the hosting window.
                offlineActivationWindow.Close();
            }

            /// <summary>
            ///     Called by JS when user chooses a language.
            /// </summary>
            /// <param name="locale">ISO 639-1 code</param>
            public void SetLocale(String locale)
            {
                // Loads the stored data for this user's sid; the new locale is written into it.
                UserData userData = UserDirectory.GetUserData(offlineActivationWindow.sid);

                // Matches case-insensitively among neutral cultures, so "DE" finds German. An
                // unknown code such as "zz" makes First throw InvalidOperationException.
                CultureInfo cultureInfo = CultureInfo.GetCultures(CultureTypes.NeutralCultures).First(c => c.TwoLetterISOLanguageName.Equals(locale, StringComparison.InvariantCultureIgnoreCase));

                // Stores the culture's own two-letter code, which normalizes the case of the
                // input.
                userData.Locale = cultureInfo.TwoLetterISOLanguageName;

                // Saved before Display runs, because Display reads the locale back from
                // UserDirectory.
                UserDirectory.SetData(offlineActivationWindow.sid, userData);

                // Re-renders the whole page in the chosen language. The handler and its otp
                // survive, but the page's own state is replaced.
                offlineActivationWindow.Display();
            }
        }

        private Logger logger;
        /// <summary>
        /// Configures the browser host: no context menu, plus the UI flags set in the constructor.
        /// </summary>
        private WebBrowserHostUIHandler webBrowserHostUIHandler;

        /// <summary>
        /// Supplies the API hosts, application id and API key for the client built in
        /// CheckQRCodeAvailable.
        /// </summary>
        private Configuration configuration;
        /// <summary>
        /// Key under which UserDirectory stores the user's data and offline policy.
        /// </summary>
        private string sid;
        private string username;
        /// <summary>
        /// Passed to GetUserTokens to list this user's tokens.
        /// </summary>
        private string userId;

        /// <summary>
        ///     Constructor for authenticate offline with fallback (still in online state) HTML interface.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="configuration"></param>
        /// <param name="sid"></param>
        /// <param name="username"></param>
        /// <param name="userId"></param>
        public OfflineActivationWindow(Logger logger, Configuration configuration, string sid, string username, string userId)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.sid = sid;
            this.username = username;
            this.userId = userId;

            // Creates webBrowser from the XAML; everything below uses it, so it must run first.
            this.InitializeComponent();

            // The handler wraps the browser control, which only exists after InitializeComponent.
            this.webBrowserHostUIHandler = new WebBrowserHostUIHandler(this.webBrowser);
            this.webBrowserHostUIHandler.IsWebBrowserContextMenuEnabled = false;
            // Flags are OR-ed in, so flags already set on the handler are kept.
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.DPI_AWARE;
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.ENABLE_INPLACE_NAVIGATION;
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.DIALOG;
            this.webBrowserHostUIHandler.Flags |= HostUIFlags.USE_WINDOWLESS_SELECTCONTROL;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.webBrowser.AllowDrop = false;
            // One handler per window, so each window keeps its own OTP; WPF requires the object to
            // be ComVisible.
            this.webBrowser.ObjectForScripting = new JavaScriptHandler(this);

            this.webBrowser.Visibility = Visibility.Visible;

            // This must be called after the web browser is displayed
            this.Display();
        }

        /// <summary>
        /// Applies the stored locale override, fills a dictionary with assets, localized strings
        /// and variables, renders the template with it and loads the HTML. The same method
        /// re-renders the page after SetLocale.
        /// </summary>
        private void Display()
        {
            // Check if there are any locale overrides

            UserData userData = UserDirectory.GetUserData(this.sid);

            // With no user data or an empty locale, CurrentCulture is left as it was.
            if (userData != null)
            {
                if (!string.IsNullOrEmpty(userData.Locale))
                {
                    // The stored two-letter code, such as "fr", is accepted as an IETF tag. It
                    // sets the culture that the resource lookup below uses.
                    System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag(userData.Locale);
                }
            }


            // Load Liquid as template engine, and extend it with i18n resources

            Template template = DotLiquid.Template.Parse(Properties.Resources.offlineActivation);

            // Keys here become the variable names that the template can reference.
            Dictionary<string, Object> data = new Dictionary<string, Object>();

            // Assets
            data.Add("ASSET_EXT_CSS", Properties.Resources.offlineActivationExtCss);
            // The script is base64-encoded from its UTF-8 text, whereas the CSS on the previous
            // line goes in as raw text.
            data.Add("ASSET_EXT_JS_B64", Convert.ToBase64String(Encoding.UTF8.GetBytes(Properties.Resources.offlineActivationExtJs)));
            // Binary images and the font are embedded as base64 strings, so the page needs no
            // files or network access.
            data.Add("ASSET_IMG_LOGO_B64", Convert.ToBase64String(Properties.Resources.offlineActivationLogo_png));
            data.Add("ASSET_IMG_SPINNER_B64", Convert.ToBase64String(Properties.Resources.offlineActivationSpinner_gif));
            data.Add("ASSET_IMG_ICON_TROPHY_B64", Convert.ToBase64String(Properties.Resources.offlineActivationIconTrophy_png));
            data.Add("ASSET_IMG_ICON_DANGER_B64", Convert.ToBase64String(Properties.Resources.offlineActivationIconDanger_png));
            data.Add("ASSET_FONT_OPEN_SANS_NORMAL_B64", Convert.ToBase64String(Properties.Resources.OpenSansNormal));

            // I18N
            foreach (System.Collections.DictionaryEntry entry in Properties.Resources.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentCulture, true, true))
            {
                // Only keys with this prefix are passed. With tryParents true, a culture without
                // its own resource set uses a parent culture's set.
                if (entry.Key.ToString().StartsWith("I18N_OFFLINE_ACTIVATION"))
                {
                    data.Add(entry.Key.ToString(), entry.Value.ToString());
                }
            }

            // Variables
            data.Add("VAR_MACHINE_IDENTIFIER", Environment.MachineName);
            // Lowercase two-letter code of the culture in effect, for example "fr" after
            // SetLocale("FR").
            data.Add("VAR_LOCALE", CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant());

            // Hash.FromDictionary turns the dictionary into DotLiquid variables. NavigateToString
            // replaces the current page with the rendered HTML.
            this.webBrowser.NavigateToString(template.Render(Hash.FromDictionary(data)));
        }

        /// <summary>
        /// As a tunneling preview event, this runs before the browser sees the key. Setting Handled
        /// keeps the key from the page.
        /// </summary>
        private void webBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:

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

                case Key.Back:
                case Key.Delete:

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
                    // Whitelisted keys (navigation, Enter, digits, Back, Delete, the numeric
                    // keypad and NumLock) leave Handled false so the page receives them.
                    break;

                default:
                    // Any other key, such as a letter or Space, is swallowed.
                    e.Handled = true;
                    break;
            }

            // Handle modifier keys
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
            {
                // Any modifier blocks even a whitelisted key. For example, Shift+Tab and Ctrl+V
                // never reach the page.
                e.Handled = true;
            }
        }
    }
}
