// Stand-in for the test executive's framework (not the maker's code): the user interface service.
using System.Windows.Forms;

namespace Agilent.TMDeveloper.ComponentModel.Services.Runtime
{
    /// <summary>Shows messages to the user.</summary>
    public class UIManager
    {
        /// <summary>Shows a message box (owned by <paramref name="owner"/> if it is a window) and returns the button pressed.</summary>
        public virtual DialogResult ShowMessage(object owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options)
        {
            IWin32Window window = owner as IWin32Window;
            if (window != null)
                return MessageBox.Show(window, text, caption, buttons, icon, defaultButton, options);
            return MessageBox.Show(text, caption, buttons, icon, defaultButton, options);
        }
    }
}
