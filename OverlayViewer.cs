/*
 * Adds drop support to an image viewer built with its base flag set to true. It turns AllowDrop on
 * and sends each of the four drag events to the matching ImageViewer handler. Raw gives callers
 * the layer pointer raw_ that the base keeps.
 */
namespace light
{
	using System;
	using System.Windows.Forms;
	using System.Drawing.Drawing2D;
	
	class OverlayViewer : ImageViewer
	{
		public OverlayViewer(Control parent, string name, ImageDatabase imageData) : base(parent, name, imageData, true)
		{
			// If wiring the drag events throws, the base is disposed before rethrowing.
			try {
				AllowDrop = true;

				this.DragEnter += new DragEventHandler(OverlayViewer_DragEnter);
				this.DragDrop += new DragEventHandler(OverlayViewer_DragDrop);
				this.DragLeave += new EventHandler(OverlayViewer_DragLeave);
				this.DragOver += new DragEventHandler(OverlayViewer_DragOver);
			}
			
			catch {
				base.Dispose(true);
				throw;
			}
		}


////////////////////////////////////////////////////////////////////////////////
	// Member functions

		public void OverlayViewer_DragDrop(object sender, DragEventArgs e)
		{
			ImageViewer_DragDrop(sender, e);
		}
		
		public void OverlayViewer_DragEnter(object sender, DragEventArgs e)
		{
			ImageViewer_DragEnter(sender, e);
		}
		
		public void OverlayViewer_DragLeave(object sender, EventArgs e)
		{
			ImageViewer_DragLeave(sender, e);
		}
		
		public void OverlayViewer_DragOver(object sender, DragEventArgs e)
		{
			ImageViewer_DragOver(sender, e);
		}
		
////////////////////////////////////////////////////////////////////////////////
	// Parameters
	
		public unsafe RawLayer* Raw
		{
			get {
				return raw_;
			}
		}

////////////////////////////////////////////////////////////////////////////////
	// Clean-up
	
	[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	{
		// There is nothing of its own to free, but the finally block still passes disposal on to
		// the base.
		if (disposing) {
			try {
				
			}
			finally {
				base.Dispose(true);
			}
		} else {
			base.Dispose(false);
		}
	}
	
	} // End of OverlayViewer class

} // End of 'light' namespace.
