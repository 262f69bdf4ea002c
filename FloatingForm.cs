/*
 * Shows one FocusableControl in a form of its own that can be moved and resized. The form's size,
 * minimum and maximum are the control's own values plus the frame borders and caption, read once
 * into the static fields by the static constructor. When the form closes, the control is taken out
 * and told through OnClosed. ActivateInvoke can be called from a timer thread: it moves itself to
 * the UI thread and then activates the form and focuses the control.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace light {
internal class FloatingForm : FocusWatcher {
    public
	FloatingForm(FocusableControl grabbed, Point location) {
		// If any step throws, constructed is still false and the finally block disposes the
		// half-built form.
		bool constructed = false;
		try {
		SuspendLayout();

		AllowDrop = true;

		AutoScaleMode = AutoScaleMode.None;

		this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		this.AutoValidate = AutoValidate.EnableAllowFocusChange;
		this.SizeGripStyle = SizeGripStyle.Show;

		Turds turds = Turds.instance_;

		Text = grabbed.Name;

		// (-1, -1), which MakeFloater passes, leaves the placement to the default start position.
		if (location.X != -1 && location.Y != -1) {
			StartPosition = FormStartPosition.Manual;
			Location = location;
		}

		Size size = grabbed.Size;
		// Frame sizes are added on both sides. With a frame of 4 and a caption of 23, a 200x100
		// control gives a 208x131 form.
		int borderwidth = SYSTEM_BORDER_WIDTH * 2;
		int borderheight;
		int captionheight;

		size.Width += borderwidth;

		borderheight = SYSTEM_BORDER_HEIGHT * 2;
		captionheight = SYSTEM_CAPTION_HEIGHT + borderheight;
		size.Height += captionheight;

		Size = size;

		size = grabbed.MinimumSize;
		// The minimum is raised to at least 20x20 before the frame is added.
		if (size.Width < 20)
			size.Width = 20;
		if (size.Height < 20)
			size.Height = 20;

		size.Width += borderwidth;
		borderheight = SYSTEM_BORDER_HEIGHT * 2;
		captionheight = SYSTEM_CAPTION_HEIGHT + borderheight;
		size.Height += captionheight;

		MinimumSize = size;

		size = grabbed.MaximumSize;
		// A maximum of 0x0 means the control has no maximum, so the two values from
		// Module1.GetSystemMetrics are used with no frame added.
		if (size.Width == 0 && size.Height == 0) {
			size.Width = Module1.GetSystemMetrics(0);
			size.Height = Module1.GetSystemMetrics(1);
		}
		else {
			size.Width += borderwidth;
			borderheight = SYSTEM_BORDER_HEIGHT * 2;
			captionheight = SYSTEM_CAPTION_HEIGHT + borderheight;
			size.Height += captionheight;
		}

		MaximumSize = size;

		Icon = turds.appicon_ico;

		Point p0 = new Point(0, 0);

		grabbed.Location = p0;
		grabbed.Dock = DockStyle.Fill;
		grabbed.Anchor = ((AnchorStyles.Top | AnchorStyles.Left));

		this.Controls.Add(grabbed);

		this.FormClosing += new FormClosingEventHandler(this.FloatingForm_FormClosing);

		ResumeLayout();
		constructed = true;
		}
		finally {
			if (!constructed)
				base.Dispose(true);
		}
	}

    void InitializeComponent() {
    }

	/// <summary>
	/// This relies on the grabbed control being the only child, added in the constructor.
	/// </summary>
	public FocusableControl Grabbed {
		get {
			return
				(FocusableControl) this.Controls[0];
		}
	}

	public void FloatingForm_FormClosing(object sender, FormClosingEventArgs e)
	{
		// The control is detached before OnClosed, so it is no longer a child of this form. The
		// count check skips the work if it was already removed.
		if (this.Controls.Count != 0) {
			FocusableControl control = this.Grabbed;

			this.Controls.Clear();

			control.OnClosed();
		}
	}

	public delegate void ActivateInvokeEvent(object o);

	public System.Threading.Timer activatetimer_;

	public void
	ActivateInvoke(object o)
	{
		if (!IsHandleCreated) return;	// closed before the timer fired
		// Calls from the timer thread post this same method to the UI thread with BeginInvoke.
		if (InvokeRequired) {
			Object[] args = new Object[]{o};
			this.BeginInvoke(new ActivateInvokeEvent(ActivateInvoke), args);
		}
		else {
			Activate();
			Controls[0].Focus();
			// Clearing the timer reference marks that the pending activation has run.
			activatetimer_ = null;
		}
	}

	static FloatingForm() {
		SYSTEM_BORDER_WIDTH = SystemInformation.FrameBorderSize.Width;
		SYSTEM_BORDER_HEIGHT = SystemInformation.FrameBorderSize.Height;
		SYSTEM_CAPTION_HEIGHT = SystemInformation.CaptionHeight;
	}

	public static int SYSTEM_BORDER_WIDTH;
	public static int SYSTEM_BORDER_HEIGHT;
	public static int SYSTEM_CAPTION_HEIGHT;

    protected override void Dispose(bool disposing) {
        if (disposing) {
			base.Dispose(true);
		}
		else
			base.Dispose(false);
	}
}

}
