/*
 * A text field that raises GotFocus when it becomes first responder and raises LostFocus when
 * editing in it ends.
 */
using System;
using AppKit;
using Foundation;

namespace PresentationMac.CustomControls
{
    [Register("FocusableTextField")]
    public class FocusableTextField : NSTextField
    {
        public FocusableTextField(IntPtr handle) : base(handle) { }

        public event EventHandler GotFocus;
        public event EventHandler LostFocus;

        public override void ViewDidMoveToWindow()
        {
            base.ViewDidMoveToWindow();
            // Removing the handler before adding it keeps exactly one subscription, even when the
            // field moves between windows several times.
            this.EditingEnded -= FocusableTextField_EditingEnded;
            this.EditingEnded += FocusableTextField_EditingEnded;
        }

        void FocusableTextField_EditingEnded(object sender, EventArgs e)
        {
            // LostFocus follows the EditingEnded event, not the field giving up first responder.
            LostFocus?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooks the handler so a disposed field no longer raises LostFocus.
                this.EditingEnded -= FocusableTextField_EditingEnded;
            }
            base.Dispose(disposing);
        }

        public override void EndEditing(NSText textObj)
        {
            base.EndEditing(textObj);
        }
        
        public override bool BecomeFirstResponder()
        {
            var successful = base.BecomeFirstResponder();
            // GotFocus is raised only when AppKit accepted the focus change.
            if (successful)
            {
                GotFocus?.Invoke(this, EventArgs.Empty);
            }
            return successful;
        }
    }
}
