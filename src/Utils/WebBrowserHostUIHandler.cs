using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace TelveTec.Utils
{
    /// <summary>
    /// MSHTML DOCHOSTUIFLAG values the pages set.
    /// </summary>
    [Flags]
    public enum HostUIFlags
    {
        DIALOG = 0x00000001,
        ENABLE_INPLACE_NAVIGATION = 0x00010000,
        USE_WINDOWLESS_SELECTCONTROL = 0x02000000,
        DPI_AWARE = 0x40000000
    }

    /// <summary>
    /// Becomes the IDocHostUIHandler of each page the browser loads: it hides the context menu
    /// unless enabled, hands MSHTML the flags, and keeps window.external pointing at the
    /// browser's ObjectForScripting.
    /// </summary>
    [ComVisible(true)]
    public class WebBrowserHostUIHandler : WebBrowserHostUIHandler.IDocHostUIHandler
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        private readonly WebBrowser webBrowser;

        public bool IsWebBrowserContextMenuEnabled { get; set; } = true;

        public HostUIFlags Flags { get; set; }

        public WebBrowserHostUIHandler(WebBrowser webBrowser)
        {
            this.webBrowser = webBrowser;
            webBrowser.LoadCompleted += (sender, e) => (webBrowser.Document as ICustomDoc)?.SetUIHandler(this);
        }

        int IDocHostUIHandler.ShowContextMenu(int dwID, IntPtr ppt, object pcmdtReserved, object pdispReserved) => IsWebBrowserContextMenuEnabled ? S_FALSE : S_OK;

        int IDocHostUIHandler.GetHostInfo(ref DOCHOSTUIINFO pInfo)
        {
            pInfo.dwFlags = (int)Flags;
            return S_OK;
        }

        int IDocHostUIHandler.ShowUI(int dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc) => S_FALSE;
        int IDocHostUIHandler.HideUI() => S_OK;
        int IDocHostUIHandler.UpdateUI() => S_OK;
        int IDocHostUIHandler.EnableModeless(bool fEnable) => S_OK;
        int IDocHostUIHandler.OnDocWindowActivate(bool fActivate) => S_OK;
        int IDocHostUIHandler.OnFrameWindowActivate(bool fActivate) => S_OK;
        int IDocHostUIHandler.ResizeBorder(IntPtr prcBorder, IntPtr pUIWindow, bool fRameWindow) => S_OK;
        int IDocHostUIHandler.TranslateAccelerator(IntPtr lpMsg, ref Guid pguidCmdGroup, int nCmdID) => S_FALSE;

        int IDocHostUIHandler.GetOptionKeyPath(out string pchKey, int dw)
        {
            pchKey = null;
            return S_FALSE;
        }

        int IDocHostUIHandler.GetDropTarget(IntPtr pDropTarget, out IntPtr ppDropTarget)
        {
            ppDropTarget = IntPtr.Zero;
            return E_NOTIMPL;
        }

        int IDocHostUIHandler.GetExternal(out object ppDispatch)
        {
            ppDispatch = webBrowser.ObjectForScripting;
            return S_OK;
        }

        int IDocHostUIHandler.TranslateUrl(int dwTranslate, string pchURLIn, out IntPtr ppchURLOut)
        {
            ppchURLOut = IntPtr.Zero;
            return S_FALSE;
        }

        int IDocHostUIHandler.FilterDataObject(IntPtr pDO, out IntPtr ppDORet)
        {
            ppDORet = IntPtr.Zero;
            return S_FALSE;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DOCHOSTUIINFO
        {
            public int cbSize;
            public int dwFlags;
            public int dwDoubleClick;
            public IntPtr pchHostCss;
            public IntPtr pchHostNS;
        }

        [ComImport, Guid("BD3F23C0-D43E-11CF-893B-00AA00BDCE1A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDocHostUIHandler
        {
            [PreserveSig] int ShowContextMenu(int dwID, IntPtr ppt, [MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved, [MarshalAs(UnmanagedType.IDispatch)] object pdispReserved);
            [PreserveSig] int GetHostInfo(ref DOCHOSTUIINFO pInfo);
            [PreserveSig] int ShowUI(int dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc);
            [PreserveSig] int HideUI();
            [PreserveSig] int UpdateUI();
            [PreserveSig] int EnableModeless([MarshalAs(UnmanagedType.Bool)] bool fEnable);
            [PreserveSig] int OnDocWindowActivate([MarshalAs(UnmanagedType.Bool)] bool fActivate);
            [PreserveSig] int OnFrameWindowActivate([MarshalAs(UnmanagedType.Bool)] bool fActivate);
            [PreserveSig] int ResizeBorder(IntPtr prcBorder, IntPtr pUIWindow, [MarshalAs(UnmanagedType.Bool)] bool fRameWindow);
            [PreserveSig] int TranslateAccelerator(IntPtr lpMsg, ref Guid pguidCmdGroup, int nCmdID);
            [PreserveSig] int GetOptionKeyPath([MarshalAs(UnmanagedType.LPWStr)] out string pchKey, int dw);
            [PreserveSig] int GetDropTarget(IntPtr pDropTarget, out IntPtr ppDropTarget);
            [PreserveSig] int GetExternal([MarshalAs(UnmanagedType.IDispatch)] out object ppDispatch);
            [PreserveSig] int TranslateUrl(int dwTranslate, [MarshalAs(UnmanagedType.LPWStr)] string pchURLIn, out IntPtr ppchURLOut);
            [PreserveSig] int FilterDataObject(IntPtr pDO, out IntPtr ppDORet);
        }

        [ComImport, Guid("3050F3F0-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICustomDoc
        {
            void SetUIHandler(IDocHostUIHandler pUIHandler);
        }
    }
}
