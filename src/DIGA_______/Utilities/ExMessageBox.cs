using System.Windows.Forms;

namespace Utilities
{
    /// <summary>
    /// Message box shown over its owner window.
    /// </summary>
    public static class ExMessageBox
    {
        /// <summary>
        /// Shows the message over the owner and returns the button the user chose.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
