/*
 * Extends the WinForms menu item so code can run its click handling directly, and passes disposal
 * to the base class with the same disposing flag.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Runtime.ExceptionServices;

namespace light
{
    class MyMenuItem : ToolStripMenuItem
    {
        public MyMenuItem () : base ()
        {

        }

        /// <summary>
        /// Raises Click through the base OnClick with empty event args, so handlers run as if the
        /// user had clicked.
        /// </summary>
        public void FakeClick ()
        {
            base.OnClick (new EventArgs ());
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose ([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing) {
                try {

                } finally {
                    // Being in a finally block, the base release runs even if the try block
                    // throws.
                    base.Dispose (true);
                }
                return;
            }
            base.Dispose (false);

        }
    }
}
