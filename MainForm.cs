/*
 * The main window. It passes key-down messages for keys from Space to F24 to one handler that can
 * be replaced, and MakeFloater opens a control in a separate FloatingForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light {
internal class MainForm : FocusWatcher {
    public
	MainForm() {
	bool constructed = false;
	try {
		keyCommand_ = null;

		AutoScaleMode = AutoScaleMode.None;

		this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		this.AutoValidate = AutoValidate.EnableAllowFocusChange;
		this.SizeGripStyle = SizeGripStyle.Hide;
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
	/// The form is shown modeless and returned, so the caller keeps the reference.
	/// </summary>
	public static FloatingForm MakeFloater(FocusableControl c) {
		Point p = new Point(-1, -1);
		FloatingForm f = new FloatingForm(c, p);
		f.Show();
		return f;
	}

	public delegate void KeyCommandEventHandler(KeyCommandArgs e);

	public KeyCommandEventHandler KeyCommand {
		get {
			return keyCommand_;
		}
		set {
			keyCommand_ = value;
		}
	}

	protected KeyCommandEventHandler keyCommand_;

	protected override Boolean ProcessKeyMessage(ref Message m)
	{
		// Base processing comes first, and a message it consumes never reaches the key handler.
		if (base.ProcessKeyMessage(ref m))
			return true;
		
		// 0x100 is the Win32 key-down message. Nothing is sent while the form is disabled.
		if ((m.Msg == 0x100) && this.Enabled) {

			/*
			 * Pass all keys from [SPACE] to [F24] to the key
			 * handler.
			 */
			int value;
			if ((value = (int) m.WParam) >= (int)Keys.Space && value <= (int)Keys.F24) {
				KeyCommandArgs e = new KeyCommandArgs(value);
				if (keyCommand_ != null)
					keyCommand_(e);
				// The handler reports through handled_ whether it used the key, and that becomes
				// the result.
				return e.handled_;
			}
			return (false);
		}
		return (false);
	}

    protected override void Dispose(bool disposing) {
        if (disposing) {
			base.Dispose(true);
		}
		else
			base.Dispose(false);
	}
}

}
