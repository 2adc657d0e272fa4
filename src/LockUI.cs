/*
 * Disables a form with a wait cursor until disposed, when it is re-enabled and given the default
 * cursor, so it suits a using block.
 */
using System;
using System.Windows.Forms;

namespace USB.FilterWheel.Controller
{
    internal class LockUI : IDisposable
    {
        private readonly Form _f;

        public LockUI(Form f)
        {
            _f = f;
            f.Enabled = false;
            f.Cursor = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            _f.Enabled = true;
            _f.Cursor = Cursors.Default;
        }
    }
}
