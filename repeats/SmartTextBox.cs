/*
 * A text box that checks each typed character against the kind of number chosen by Type. When the
 * text stops being acceptable, it undoes the edit and briefly turns red. parse runs a small state
 * machine and returns a state code or -1. validatePartial decides which codes each type allows,
 * and the value getters use the same codes to choose a conversion. Enter and losing focus both
 * call the Activate handler.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading; // timer
using Timer = System.Threading.Timer;

namespace light
{
    public class SmartTextBox: TextBox
    {
        protected delegate void ResetBackgroundInvokeEvent(object o);

        protected SmartTextType type_;
        protected EventHandler activatehandler_;
        protected string goodtext_;
        protected uint precision_;
        protected Timer resettimer_;

        /// <summary>
        /// The states are: 0 empty, 1 sign, 2 integer, 3 signed integer, 4 digits then a point, 5
        /// point with no digits before it, 6 digits after the point, 7 percent after a decimal, 8
        /// slash, 9 minus after the slash, 10 denominator digits, 11 percent after an integer. -1
        /// means no state accepts the text. For example, "-12.5%" passes through states 1, 3, 3, 4,
        /// 6 and returns 7, while "3/-4" returns 10.
        /// </summary>
        protected static int parse(string s)
        {
            int state = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '%':
                        if (state < 2) return -1;
                        else if (state < 4) state = 11;
                        else if (state == 4 || state == 6) state = 7; // done
                        else return -1; 
                        break;
                    case '-':
                        if (state == 0) state = 1; // sign
                        else if (state == 8) state = 9; // sign of denominator
                        else return -1;
                        break;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        if (state == 0 || state == 2) state = 2; // integer
                        else if (state == 1 || state == 3) state = 3; // signed integer
                        else if (state == 4 || state == 5 || state == 6) state = 6; // fraction
                        else if (state == 7) return -1; // done
                        else if (state == 8 || state == 9 || state == 10) state = 10;// scndf
                        else return -1;
                        break;
                    case '.':
                        if (state == 0 || state == 1) state = 5; // point without digits
                        else if (state == 2 || state == 3) state = 4; // fraction, strt
                        else return -1;
                        break;
                    case '/':
                        if (state == 2 || state == 3) state = 8; // rational, strt
                        else return -1;
                        break;
                    default:
                        return -1;
                }
            }
            return state;
        }

        /// <summary>
        /// Each type accepts a fixed set of states, and any other type value rejects everything.
        /// For FractionOrFloatPercent, "50%" (11) and "0.5%" (7) pass but "1/2" (10) does not; for
        /// Integer, "-3" (3) is rejected.
        /// </summary>
        protected virtual bool validatePartial(string v)
        {
            if (type_ == SmartTextType.AnyString) return true;
            int p = parse(v);

            switch (type_)
            {
                case SmartTextType.Integer:
                    if (p == 0 || p == 2) return true; // int or empty
                    break;
                case SmartTextType.Real:
                    if (p >= 0 && p <= 3) return true; // empty, sign or (signed) integer
                    break;
                case SmartTextType.FractionOrInteger:
                    if (p >= 0 && p <= 6) return true; // empty, (signed) integer or decimal number
                    break;
                case SmartTextType.IntOrIntPercent:
                    if (p >= 0)
                    {
                        if (p <= 3) return true;
                        if (p >= 8 && p <= 10) return true;
                    }
                    break;
                case SmartTextType.FloatOrFloatPercent:
                    if (p >= 0)
                    {
                        if (p <= 6) return true;
                        if (p >= 8 && p <= 10) return true;
                    }
                    break;
                case SmartTextType.FractionOrFloatPercent:
                    if (p >= 0)
                    {
                        if (p <= 7) return true;
                        if (p == 11) return true;
                    }
                    break;  
            }
            return false;
        }

        protected virtual void call_activate()
        {
            if (activatehandler_ != null)
                activatehandler_(this, new EventArgs());
        }

        public SmartTextType Type
        {
            get { return type_; }
            set { type_ = value; }
        }
        
        public EventHandler Activate
        {
            get { return activatehandler_; }
            set { activatehandler_ = value; }
        }

        public uint Precision
        {
            get { return precision_; }
            set { precision_ = value; }
        }

        /// <summary>
        /// Precision defaults to 6 significant digits for setFloatValue. If setting BackColor
        /// throws, the half-built box is disposed before the exception continues.
        /// </summary>
        public SmartTextBox(SmartTextType t)
        {
            type_ = t;
            activatehandler_ = null;
            precision_ = 6;
            bool ok = false;
            try
            {
                // A null value makes WndProc take the current text as the last good text on the
                // first key.
                goodtext_ = null;
                this.BackColor = Color.White;
                ok = true;
            }
            finally { if (!ok) base.Dispose(true); }
        }

        /// <summary>
        /// Cuts the text (without rounding) at the later of two points: where the precision-th
        /// significant digit ends, and where the decimal point is. This means the integer part is
        /// never cut. With precision 3, "0.012345" becomes "0.0123" and "123456.7" becomes
        /// "123456". Text without a point is left whole.
        /// </summary>
        public void setFloatValue(float v)
        {
            string str = v.ToString();
            int s, e;
            // truncate after the first significant N digits
            int sig = (int)precision_;
            for (s = 0; s < str.Length; s++)
            {
                if (str[s] >= '1' && str[s] <= '9')
                {
                    sig--;
                    break;
                }
            }
            for (e = s; e < str.Length; e++)
            {
                if (sig < 0) break;
                if (str[e] >= '0' && str[e] <= '9') sig--;
            }

            // truncate after N decimals
            int dec;
            for (dec = 0; dec < str.Length; dec++)
            {
                if (str[dec] == '.') break;
            }

            if (e < str.Length && dec < str.Length)
            {
                int st = (e >= dec) ? e : dec;
                str = str.Substring(0, st);
            }

            if (type_ == SmartTextType.FractionOrFloatPercent) str = str + "%";

            // Recorded as the last good text so that later key edits can fall back to it.
            goodtext_ = str;
            Text = str;
        }

        public float getFloatValue()
        {
            string s = Text;
            int p = parse(s);
            if (p >= 2)
            {
                // States 2, 3, 4 and 6 parse directly; 7 and 11 parse without the trailing '%', so
                // "50%" gives 50. Every other state, such as "1/2", and any failed parse give 0.
                if (p <= 4 || p == 6) return float.TryParse(s, out float f) ? f : 0;
                if (p == 7 || p == 11) return float.TryParse(s.Substring(0, s.Length-1), out float f) ? f : 0;
            }
            return 0;
        }

        public int getIntValue()
        {
            string s = this.Text;
            int p = parse(s);
            // Only plain or signed integers convert; "3.5", "1/2" or an integer that TryParse
            // rejects as too large all give 0.
            if (p == 2 || p == 3) return int.TryParse(s, out int v) ? v : 0;
            return 0;
        }

        public void setIntValue(int v)
        {
            string str = v.ToString();
            goodtext_ = str;
            Text = str; 
        }

        public bool isRationalValue()
        {
            string s = Text;
            // True for any '/' in the text, without checking the rest of it.
            return s.IndexOf('/') >= 0;
        }

        /// <summary>
        /// Writes through the pointers, starting from the default 0/1. Integer text gives x/1, "3/"
        /// or "3/-" gives 3/1, and "3/4" gives 3/4. Decimal or percent text leaves 0/1, and a
        /// denominator that fails to parse falls back to 1.
        /// </summary>
        public unsafe void getRationalValue(int* x, int* y)
        {
            *x = 0;
            *y = 1;
            string s = this.Text;
            int p = parse(s);
            if (p >= 2)
            {
                if (p <= 3) int.TryParse(s, out *x);
                else if (p == 8 || p == 9)
                {
                    int pos = this.Text.IndexOf('/');
                    int.TryParse(s.Substring(0, pos), out *x);
                }
                else if (p == 10)
                {
                    int pos = this.Text.IndexOf('/');
                    int.TryParse(s.Substring(0, pos), out *x);
                    if (!int.TryParse(s.Substring(pos + 1), out *y)) *y = 1;
                }
            }

        }

        public void setRationalValue(int x, int y)
        {
            // Written as given, with no reduction or sign normalisation.
            string s = x.ToString() + "/" + y.ToString();
            goodtext_ = s;
            Text = s; 
        }
        
        protected void ResetBackgroundInvoke(object o)
        {
            // The System.Threading.Timer callback runs on a pool thread, so it re-posts itself to
            // the UI thread. There it restores white and disposes the timer; clearing the field
            // lets the next invalid key start a new timer.
            if (InvokeRequired)
            {
                Object[] pass = new Object[1];
                pass[0] = o;
                this.BeginInvoke(new ResetBackgroundInvokeEvent(ResetBackgroundInvoke), pass);
            }
            else
            {
                this.BackColor = Color.White;
                resettimer_.Dispose();
                resettimer_ = null;
            }
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_CHAR = 0x0102;

            // Only WM_CHAR, which carries a typed character, is checked; every other message
            // passes straight through.
            if (m.Msg != WM_CHAR)
            {
                base.WndProc(ref m);
                return;
            }

            IntPtr wparam = m.WParam;
            // Enter (character code 13) is swallowed and runs Activate instead of reaching the
            // box.
            if (wparam.ToInt32() == 13)
            {
                call_activate();
                return;
            }

            // remember the last valid text and caret position
            if (goodtext_ == null) goodtext_ = this.Text;
            // The caret position before the key is saved so it can be restored if the edit is
            // undone.
            var s = SelectionStart;

            // The box applies the key first, and the resulting text is then judged as a whole.
            base.WndProc(ref m);

            string text = this.Text;

            if (validatePartial(text)) goodtext_ = text;
            else
            {
                // Restores the last good text and clamps the caret to its length. It then turns
                // the box red for 50 ms using a one-shot timer (period -1). If a timer is already
                // running, it is not replaced, so rapid bad keys share one reset.
                this.Text = goodtext_;
                if (s > goodtext_.Length) s = goodtext_.Length;
                Select(s, 0);

                this.BackColor = Color.Red;
                // sleep asynchronously 
                if (resettimer_ == null)
                    resettimer_ = new Timer(new TimerCallback(ResetBackgroundInvoke), null, 50, -1);
            }
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            // Leaving the box runs the Activate handler just as Enter does.
            call_activate();
        }        
    }
}
