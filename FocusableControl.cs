/*
 * Defines a control base that turns key presses into commands, keeps its host form's title in step
 * with whichever such control last gained focus, and saves or restores its size and position
 * through a serializer. Keys that the base handling does not consume reach the KeyCommand
 * delegate. FocusWatcher is the form type that remembers the current title holder.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace light {
/// <summary>
/// Carries one key code to a KeyCommand handler. handled_ starts false, so if no handler is
/// attached, or the handler leaves it unset, the key counts as not processed.
/// </summary>
public class KeyCommandArgs : IDisposable {
    public int key_;
    public bool handled_;
    
    public KeyCommandArgs(int key)
    {
        key_ = key;
        handled_ = false;
    }

    protected virtual void Dispose(bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
};

public abstract class FocusableControl : Control {
    public delegate void ClosedEventHandler(FocusableControl c);
    public delegate void KeyCommandEventHandler(KeyCommandArgs e);
    
    protected KeyCommandEventHandler keyCommand_;
    protected ClosedEventHandler closed_;

    public abstract string GetFormTitle();
public FocusableControl(Control parent, string name)
    : base(parent,name)
{
    try {
    	GotFocus += new EventHandler(FocusableControl_GotFocus);
    	keyCommand_ = null;
    	closed_ = null;
    } catch {
    	Dispose(true);
    	throw;
    }
}

	public bool CanFocus { get { return true; } }
	public bool CanSelect { get { return true; } }
    /// <summary>
    /// Returning true for every key makes arrow, tab and similar keys arrive here as input instead
    /// of moving focus within the form.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        return true;
    }
	
    public KeyCommandEventHandler KeyCommand {
    	get { return keyCommand_; }
    	set { keyCommand_=value; }
    }
    public ClosedEventHandler Closed {
    	get { return closed_; }
    	set { closed_=value; }
    }

    /// <summary>
    /// Focus makes this control the title holder of its FocusWatcher form and copies its title
    /// there. On any other kind of form nothing happens.
    /// </summary>
    public void FocusableControl_GotFocus(object sender, EventArgs e) {
    	FocusWatcher w = FindForm() as FocusWatcher;
    	if(w!=null) {
    		w.TitleHolder = this;
    		w.Text = GetFormTitle();
    	}
    }

    /// <summary>
    /// Only the current title holder may rewrite the title, so a control that is not focused cannot
    /// overwrite the focused control's title.
    /// </summary>
    public void UpdateFormTitle() {
    	FocusWatcher w = FindForm() as FocusWatcher;
    	if(w!=null && this==w.TitleHolder) {
    		w.Text = GetFormTitle();
    	}
    }

    public void OnClosed() {
    	if(closed_!=null) {
    		closed_(this);
    	}
    }

    /// <summary>
    /// Applies the saved size, then wraps the control in a new FloatingForm at the saved location.
    /// When activate is true, a one-shot timer calls ActivateInvoke after 1000 ms.
    /// </summary>
    public void ReadSerializer(FocusableControlSerializer s,bool activate) {
	    Size = s.size_;
	    FloatingForm floater = new FloatingForm(this,s.location_);
	    floater.Visible = true;
	    floater.Show();
		if(activate) {
			floater.activatetimer_ = new System.Threading.Timer(
				floater.ActivateInvoke,null,1000,System.Threading.Timeout.Infinite);
		}
    }

    public void WriteSerializer(FocusableControlSerializer s) {
		Size tempSize = Size;
	    Point p = FindForm().Location;
		// For a maximized host, the saved point moves inward by one border width and height. The
		// size loses twice each, so a width W is saved as W minus 2*SYSTEM_BORDER_WIDTH.
		if(FindForm().WindowState == FormWindowState.Maximized) {
			p.X += FloatingForm.SYSTEM_BORDER_WIDTH;
			p.Y += FloatingForm.SYSTEM_BORDER_HEIGHT;
			tempSize.Width -= FloatingForm.SYSTEM_BORDER_WIDTH*2;
			tempSize.Height -= FloatingForm.SYSTEM_BORDER_HEIGHT*2;
		}
	    s.size_ = tempSize;
	    s.location_ = p;
    }

    protected override bool ProcessKeyMessage(ref Message m)
    {
        if(base.ProcessKeyMessage(ref m)) {
            return true;
        }
        else if(m.Msg==0x100 && Focused && Enabled) {
            int key = (int)(m.WParam);
            if(key >= (int)Keys.Space && key <= (int)Keys.F24) {
                KeyCommandArgs e = new KeyCommandArgs(key);
                if(keyCommand_!=null) {
                    keyCommand_(e);
                }
                return e.handled_;
            }
            return false;
        }
        else
            return false;
    }

    protected override void Dispose(bool disposing) {
        if(disposing) {
            try {
            } finally {
                base.Dispose(true);
            }
        } else {
            base.Dispose(false);
        }
    }
};

class FocusWatcher : Form {
    protected FocusableControl titleHolder_;
public FocusWatcher()
{
    titleHolder_ = null;
}

	public FocusableControl TitleHolder {
		get { return titleHolder_; }
		set { titleHolder_=value; }
	}

    protected override void Dispose(bool disposing) {
        if(disposing) {
            try {
            } finally {
                base.Dispose(true);
            }
        } else {
            base.Dispose(false);
        }
    }
};
}
