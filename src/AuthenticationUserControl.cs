using System.Windows.Controls;

namespace TelveTec
{
    /// <summary>
    /// Base of the online and offline pages: a control that shows one WebBrowser, which the page
    /// fills with its rendered template.
    /// </summary>
    public class AuthenticationUserControl : UserControl
    {
        protected readonly WebBrowser webBrowser = new WebBrowser();

        public AuthenticationUserControl()
        {
            Content = webBrowser;
        }
    }
}
