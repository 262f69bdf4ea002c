/*
 * Wraps one FocusableControl in its own top-level window so it can float outside the main form.
 * The constructor sizes the window from the control's size and limits plus the frame and caption
 * metrics read once by the static constructor. It then fills the window with the control and hooks
 * FormClosing so the control is detached and told it closed. ActivateInvoke can be called from any
 * thread: it re-posts itself to the UI thread, then activates the window and focuses the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace light
{
internal class FloatingForm : FocusWatcher
{
	/// <summary>
	/// These frame and caption sizes turn a requested client size into a whole window size.
	/// </summary>
	public static int SYSTEM_BORDER_WIDTH;
	public static int SYSTEM_BORDER_HEIGHT;
	public static int SYSTEM_CAPTION_HEIGHT;

	public delegate void ActivateInvokeEvent(Object o);
	public System.Threading.Timer    activatetimer_;

	static FloatingForm()
	{
		SYSTEM_BORDER_WIDTH = SystemInformation.FrameBorderSize.Width;
		SYSTEM_BORDER_HEIGHT = SystemInformation.FrameBorderSize.Height;
		SYSTEM_CAPTION_HEIGHT = SystemInformation.CaptionHeight;
	}

	public FloatingForm(FocusableControl grabbed, Point location)
{
	try
	{
		this.SuspendLayout();

		AllowDrop=true;
		AutoScaleMode=AutoScaleMode.None;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		AutoValidate=AutoValidate.EnableAllowFocusChange;
		SizeGripStyle=SizeGripStyle.Show;

		Text=grabbed.Name;


		// The point (-1,-1) means no position was given, and the default start position is kept;
		// MakeFloater passes exactly this.
		if(location.X !=-1 && location.Y != -1)
		{
		StartPosition = FormStartPosition.Manual;
			Location = location;
		}

		{
		int	w, h;
		Size	s;

		// For example, a 300x200 control with 4-pixel borders and a 23-pixel caption gives a
		// 308x231 window.
		s = grabbed.Size;
		w= s.Width + SYSTEM_BORDER_WIDTH*2;
		h= s.Height+ SYSTEM_BORDER_HEIGHT*2;
		s.Width = w;
		s.Height = SYSTEM_CAPTION_HEIGHT + h;
		Size=s;

		s = grabbed.MinimumSize;
		// The minimum is raised to at least 20x20 before the frame is added.
		if(s.Width < 20) s.Width = 20;
		if(s.Height < 20) s.Height = 20;
		w= s.Width + SYSTEM_BORDER_WIDTH*2;
		h= s.Height+ SYSTEM_BORDER_HEIGHT*2;
		s.Width = w;
		s.Height = SYSTEM_CAPTION_HEIGHT + h;
		MinimumSize=s;

		s = grabbed.MaximumSize;
		// A 0x0 maximum means no limit, so the primary monitor size is used as it is, with no
		// frame added.
		if(s.Width==0 && s.Height==0)
		{
			s.Width = SystemInformation.PrimaryMonitorSize.Width;
			s.Height = SystemInformation.PrimaryMonitorSize.Height;
		}
		else
		{
			w= s.Width + SYSTEM_BORDER_WIDTH*2;
			h= s.Height+ SYSTEM_BORDER_HEIGHT*2;
			s.Width = w;
			s.Height = SYSTEM_CAPTION_HEIGHT + h;
		}
		MaximumSize=s;
		}


		Icon=Turds.instance_.appicon_ico;

		{
		Point p= new Point(0,0);

		grabbed.Location = p;
		grabbed.Dock = DockStyle.Fill;
		grabbed.Anchor = AnchorStyles.Top | AnchorStyles.Left;
		Controls.Add(grabbed);
		FormClosing += FloatingForm_FormClosing;
		}

		this.ResumeLayout();
	}
	catch
	{
		// On failure, the half-built form is disposed before the exception is rethrown.
		Dispose(true);
		throw;
	}

}

	public FocusableControl Grabbed
	{
		get
		{
			// Assumes the control is Controls[0], the only control added; this throws once the
			// collection has been cleared on closing.
			return (FocusableControl)Controls[0];
		}
	}
	public void FloatingForm_FormClosing(object sender, FormClosingEventArgs e)
	{
		// The grabbed control must not stay in our own Controls collection,
		// or it cannot be put into another window later on.

		if(this.Controls.Count!=0)
		{
			FocusableControl grabbed = Grabbed;

		this.Controls.Clear();

		// OnClosed runs only after the control has been detached from this form.
		grabbed.OnClosed();
	}
	}


	public void ActivateInvoke(Object o)
	{
		// From another thread, the same call is queued on the UI thread and this call returns at
		// once.
		if(this.InvokeRequired)
		{
		Object[] args = new Object[1];
			args[0]=o;
			this.BeginInvoke(new ActivateInvokeEvent(this.ActivateInvoke), args);
		}
		else
		{
			this.Activate();
			this.Controls[0].Focus();
			activatetimer_=null;
		}
	}


	[HandleProcessCorruptedStateExceptions]
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if(disposing)
			base.Dispose(true);
		else
			base.Dispose(false);
	}

private void InitializeComponent()
{
}



}
}
