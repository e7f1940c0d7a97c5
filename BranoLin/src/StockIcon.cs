/*
 * Reads a shell stock icon into a managed Bitmap: GetBitmapSource asks shell32 for the icon handle
 * of an identifier, copies the image and then destroys the native handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace BranoLin
{
    /// <summary>
    /// Shell stock icons.
    /// </summary>
    public enum StockIconIdentifier
    {
        Shield = 77
    }

    /// <summary>
    /// Options of a stock icon.
    /// </summary>
    [Flags]
    public enum StockIconOptions
    {
        Small = 0x1,
        Selected = 0x10000
    }

    /// <summary>
    /// Reads the shell's stock icons.
    /// </summary>
    public static class StockIcon
    {
        /// <summary>
        /// Asks the shell to fill hIcon; the caller's options are ORed onto it.
        /// </summary>
        const uint SHGSI_ICON = 0x100;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysIconIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public String szPath;
        }

        [DllImport("shell32.dll")]
        static extern int SHGetStockIconInfo(StockIconIdentifier siid, uint uFlags, ref SHSTOCKICONINFO psii);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// A bitmap of the stock icon id.
        /// </summary>
        public static Bitmap GetBitmapSource(StockIconIdentifier id, StockIconOptions options)
        {
            SHSTOCKICONINFO info = new SHSTOCKICONINFO();
            // The native call reads cbSize to learn the structure's size, so it is set first.
            info.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));
            // A failing HRESULT becomes an exception before hIcon is touched.
            Marshal.ThrowExceptionForHR(SHGetStockIconInfo(id, SHGSI_ICON | (uint)options, ref info));
            try
            {
                // ToBitmap copies the pixels, and the Icon from FromHandle does not own the
                // handle, so the handle is still freed below.
                return Icon.FromHandle(info.hIcon).ToBitmap();
            }
            finally
            {
                // Runs even when ToBitmap throws.
                DestroyIcon(info.hIcon);
            }
        }
    }
}
