/*
 * A top-level window that turns key-down messages not already handled by the base class into
 * KeyCommand callbacks, for virtual keys from space through F24. It also offers MakeFloater, which
 * shows a control in its own FloatingForm.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace light
{
internal class MainForm : FocusWatcher
{
	public delegate void KeyCommandEventHandler(KeyCommandArgs e);
	
	protected KeyCommandEventHandler keyCommand_;
	public KeyCommandEventHandler KeyCommand
	{
		get
		{
			return keyCommand_;
		}

		set
		{
			keyCommand_ = value;
		}
	}

	public MainForm()
	{
			keyCommand_ = null;
			AutoScaleMode=AutoScaleMode.None;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			AutoValidate=AutoValidate.EnableAllowFocusChange;
			SizeGripStyle=SizeGripStyle.Hide;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	protected override bool ProcessKeyMessage(ref Message m)
	{	
		int vk;
		KeyCommandArgs e;

		if(base.ProcessKeyMessage(ref m))
			return true;

		// Only key-down is routed, and only while the form is enabled; key-up and other messages
		// return false.
		if(m.Msg != 0x100 // KEY_DOWN
		|| !Enabled)
			return false;

		vk=m.WParam.ToInt32();

		if(vk >= 0x20 && vk <= 0x87)	// VK_SPACE .. VK_F24
		{
			e = new KeyCommandArgs(vk);
			if(keyCommand_ != null)
				keyCommand_(e);
			// A handler claims the key by setting handled_; with no handler, the value set when
			// the args were built is returned.
			return e.handled_;
		}
		return false;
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

	/// <summary>
	/// Shows c in a new FloatingForm at the default position and returns it; the window adds c to
	/// its own Controls.
	/// </summary>
	public static FloatingForm MakeFloater(FocusableControl c)
	{
		FloatingForm ff;
		Point p=new Point(-1,-1);

		ff=new FloatingForm(c, p);

		ff.Show();
		return ff;
	}
}
}
