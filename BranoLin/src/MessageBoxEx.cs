using System;
using System.Globalization;
using System.Windows.Forms;

namespace BranoLin
{
    /// <summary>
    /// Message box owned by a window, read right to left where the UI culture is.
    /// </summary>
    public static class MessageBoxEx
    {
        /// <summary>
        /// Show a message box owned by owner.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            MessageBoxOptions options = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? (MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) : 0;
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options);
        }
    }
}
