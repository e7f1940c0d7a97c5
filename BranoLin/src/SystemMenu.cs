using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BranoLin
{
    /// <summary>
    /// Thrown where a window has no system menu, or the platform offers none.
    /// </summary>
    public class NoSystemMenuException : Exception
    {
        /// <summary>
        /// Create the exception with the reason.
        /// </summary>
        public NoSystemMenuException(String strMessage, Exception inner) : base(strMessage, inner) { }
    }

    /// <summary>
    /// The system menu of a window.
    /// </summary>
    public class SystemMenu
    {
        const int MF_STRING = 0x0;
        const int MF_SEPARATOR = 0x800;
        const int MF_CHECKED = 0x8;
        const int MF_BYCOMMAND = 0x0;

        IntPtr m_hMenu;

        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, String lpNewItem);

        [DllImport("user32.dll", EntryPoint = "CheckMenuItem")]
        static extern int CheckMenuItemNative(IntPtr hMenu, int uIDCheckItem, int uCheck);

        [DllImport("user32.dll", EntryPoint = "SetMenuItemBitmaps")]
        static extern bool SetMenuItemBitmapsNative(IntPtr hMenu, int uPosition, int uFlags, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked);

        SystemMenu(IntPtr hMenu)
        {
            m_hMenu = hMenu;
        }

        /// <summary>
        /// The system menu of form.
        /// </summary>
        public static SystemMenu FromForm(Form form)
        {
            IntPtr hMenu;
            try
            {
                hMenu = GetSystemMenu(form.Handle, false);
            }
            catch (Exception e)
            {
                throw new NoSystemMenuException("No system menu on this platform", e);
            }
            if (hMenu == IntPtr.Zero)
            {
                throw new NoSystemMenuException("The window has no system menu", null);
            }
            return new SystemMenu(hMenu);
        }

        /// <summary>
        /// Append a separator.
        /// </summary>
        public void AppendSeparator()
        {
            AppendMenu(m_hMenu, MF_SEPARATOR, 0, null);
        }

        /// <summary>
        /// Append a command.
        /// </summary>
        public void AppendMenu(int id, String text)
        {
            AppendMenu(m_hMenu, MF_STRING, id, text);
        }

        /// <summary>
        /// Check or uncheck a command.
        /// </summary>
        public void CheckMenuItem(int id, bool bChecked)
        {
            CheckMenuItemNative(m_hMenu, id, MF_BYCOMMAND | (bChecked ? MF_CHECKED : 0));
        }

        /// <summary>
        /// Set a command's bitmaps.
        /// </summary>
        public void SetMenuItemBitmaps(int id, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked)
        {
            SetMenuItemBitmapsNative(m_hMenu, id, MF_BYCOMMAND, hBitmapUnchecked, hBitmapChecked);
        }
    }
}
