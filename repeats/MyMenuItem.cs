/*
 * Menu item that can raise its own Click event from code and passes every Dispose call through to
 * the base class.
 */
using System;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace light
{
	class MyMenuItem:ToolStripMenuItem
	{
		public MyMenuItem()
		{
		}

		void Cleanup()
		{
		}

		public void FakeClick()
		{
			// Raises the Click handlers without any user input.
			OnClick(new EventArgs());
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if(disposing)
				try
				{
				}
				finally
				{
					base.Dispose(true);
				}
			else
				base.Dispose(false);
		}
	}
}
