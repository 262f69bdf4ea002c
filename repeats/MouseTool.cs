/*
 * Base for mouse-driven drawing tools: subclasses override the draw, annotation and undo hooks and
 * must supply a cursor. The base holds one unmanaged undo buffer tied to a layer pointer, which
 * clearUndo frees and disposal also frees.
 */
namespace light
{
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;



internal class MouseToolState
{
	public static float pressurescrollvalue_ = 100.0f;
	
	public static System.Drawing.Color normalcolorcolor_ = System.Drawing.Color.Black;
	
	public static System.Drawing.Color shiftcolorcolor_ = System.Drawing.Color.White;
}




public abstract class MouseTool : FocusableControl
{
	/// <summary>
	/// These values are powers of two, so they can be combined as bit flags; the base draw hooks
	/// return 0, which sets none of them.
	/// </summary>
	public static int MOUSETOOL_REPAINT = 1;
	
	public static int MOUSETOOL_RERENDER = 2;
	
	public static int MOUSETOOL_MODIFY = 4;
	
	
	unsafe RawLayer* undoimage_;
	
	unsafe RawLayerPixel* undodata_;
	
	Rectangle undowhere_;
	
	
	[HandleProcessCorruptedStateExceptions]
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The finally block still disposes the base control if freeing the undo buffer throws.
			try
			{
				this.Cleanup();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		base.Dispose(false);
	}
	
	
	unsafe public MouseTool(Control parent, string name) : base(parent, name)
	{
		// With both pointers null, clearUndo does nothing and canUndo reports false until undo
		// data exists.
		this.undoimage_ = null;
		this.undodata_ = null;
	}
	
	
	public virtual unsafe int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		return 0;
	}
	
	
	public virtual unsafe int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		return 0;
	}
	
	
	public virtual unsafe int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
	{
		return 0;
	}
	
	
	public virtual unsafe void Annotate(BufferedGraphics doublebuf, RawLayer* image, ImageViewer viewer, Rectangle clientrect, RectangleF imagerect)
	{
	}
	
	
	public virtual unsafe void PropertyChangeDraw(RawLayer* image, ImageViewer viewer)
	{
	}
	
	
	public virtual unsafe bool NeedUndo(RawLayer* image)
	{
		return false;
	}
	
	
	public virtual void ExtraUndo()
	{
	}
	
	
	public virtual void CurrentViewer(ImageViewer viewer)
	{
	}
	
	
	public abstract Cursor GetCursor();
	
	
	public unsafe void clearUndo()
	{
		RawLayerPixel* d = this.undodata_;
		if (d != null)
		{
			Module1.free(d);
			this.undodata_ = null;
		}
	}
	
	
	public unsafe bool canUndo(RawLayer* image)
	{
		int cando;
		// True only if undo data exists and was taken from this same layer pointer; clearUndo
		// leaves undoimage_ set, yet canUndo still fails because the data is null.
		if (this.undodata_ != null && image == this.undoimage_)
		cando = 1;
		else
		cando = 0;
		return cando != 0;
	}
	
	
	void Cleanup()
	{
		this.clearUndo();
	}
}
}
