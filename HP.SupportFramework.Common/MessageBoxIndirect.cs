/*
 * Shows a standard message box for an owner window; with system modality and a Form owner, the
 * owner is first made topmost so the box comes up over other windows.
 */
using System.Windows.Forms;

namespace HP.SupportFramework.Common
{
    /// <summary>
    /// A message box with an owner window, shown in front of other windows when system modal.
    /// </summary>
    public class MessageBoxIndirect
    {
        public enum MessageBoxExModality
        {
            AppModal,
            SystemModal
        }

        private readonly IWin32Window owner;
        private readonly string text;
        private readonly string caption;
        private readonly MessageBoxButtons buttons;
        private readonly MessageBoxIcon icon;

        public MessageBoxIndirect(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            this.owner = owner;
            this.text = text;
            this.caption = caption;
            this.buttons = buttons;
            this.icon = icon;
        }

        /// <summary>
        /// Defaults to AppModal, the enum's zero value.
        /// </summary>
        public MessageBoxExModality Modality { get; set; }

        public DialogResult Show()
        {
            Form ownerForm = owner as Form;
            if (ownerForm != null && Modality == MessageBoxExModality.SystemModal)
            {
                // TopMost stays set after the box closes; an owner that isn't a Form gets no
                // change at all.
                ownerForm.TopMost = true;
            }
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
