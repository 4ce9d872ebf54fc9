using System;
using System.Windows.Input;

namespace RSA911EditChecker
{
    /// <summary>
    /// Shows the wait cursor while it lives; Dispose puts back the cursor that was there before.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor previousCursor;

        public WaitCursor()
        {
            previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = previousCursor;
        }
    }
}
