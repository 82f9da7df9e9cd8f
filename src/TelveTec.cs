/*
 * Exposes a COM class that shows a modal MainWindow to authenticate a caller and reports the
 * outcome through an out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace TelveTec
{
    [ComVisible(true)]
    [Guid("0CC8A15C-BB2C-441C-B9BA-F16095BB3784")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TelveTec : ITelveTec
    {
        private MainWindow mainWindow = null;

        public TelveTec()
        {
            mainWindow = new MainWindow();
        }

        public void Authenticate(IntPtr parentWindowHandle, [MarshalAs(UnmanagedType.LPWStr)] ref string sid, IntPtr token, int usageScenarioValue, bool isRemote, out bool isAuthenticated)
        {
            mainWindow.Init(parentWindowHandle, sid, token, usageScenarioValue, isRemote);
            mainWindow.ShowDialog();

            isAuthenticated = mainWindow.IsAuthenticated;

            // Replaces the used window so the next Authenticate call starts from a fresh instance
            // rather than the one just shown.
            mainWindow = new MainWindow();
        }
    }
}
