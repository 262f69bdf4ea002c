/*
 * Two small WinForms input controls. RadioGroup shows a bold italic title above radio buttons
 * built from Choices, fills columns of RowCount buttons, and raises SelectedChanged when the
 * checked index changes. SmartTextBox filters typing: on each character message it lets the box
 * apply the character, runs the whole text through the parse state machine and the rule for its
 * SmartTextType, and on rejection restores the last accepted text and flashes red until a one-shot
 * timer resets the colour. Enter and losing focus both run the Activate handler, and the get/set
 * value methods convert between text and numbers.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace light
{
  public class RadioGroup : UserControl
  {
    /// <summary>
    /// Buttons stacked in each column before a new column starts; ActualColumnCount divides by it.
    /// </summary>
    protected int rowcount_;
    /// <summary>
    /// Index last reported through SelectedChanged; it is -1 until Choices is first set.
    /// </summary>
    protected int lastselected_;
    protected EventHandler selectedChanged_;

    protected Label namelabel;
    protected RadioButton[] radios;

    public RadioGroup() :
      base()
    {
      rowcount_ = 1;
      lastselected_ = -1;
      selectedChanged_ = null;
      radios = new RadioButton[0];

      InitializeComponent();
    }

    // Give a good preferred size for forms and for layout system
    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
      // For example, a 50x15 title, a widest radio of 80x20 and five choices with RowCount 2 give
      // width max(56, 83*3+3) = 252 and height 23*2+15+6 = 67. A larger proposed size, unless it
      // is int.MaxValue, then wins on that axis.
      Size name = namelabel.GetPreferredSize(Size.Empty);
      Size radiosize = MaxRadioSize();

      // Max width = Group name
      int w = name.Width + 6;

      int wx = (radiosize.Width + 3) * ActualColumnCount + 3;
      if (wx > w) w = wx;

      int h = (radiosize.Height + 3) * ActualRowCount + name.Height + 6;

      if (w < proposedSize.Width && proposedSize.Width != int.MaxValue)
        w = proposedSize.Width;

      if (h < proposedSize.Height && proposedSize.Height != int.MaxValue)
        h = proposedSize.Height;

      return new Size(w, h);
    }
    public override Size MinimumSize
    {
      get {
        // The layout engine receives the content size computed from Size.Empty as the minimum.
        return GetPreferredSize(Size.Empty); 
      }
    }

    //--- Block for generic Control stuff ---

    protected void radio_CheckedChanged(object sender, EventArgs e)
    {
      // Every button's CheckedChanged lands here, so one click can call this more than once, with
      // one button unchecking and another checking. Comparing with lastselected_ limits
      // SelectedChanged to one raise per new index.
      int sel = SelectedIndex;
      if (sel != lastselected_)
      {
        lastselected_ = sel;
        if (selectedChanged_ != null)
          selectedChanged_(this, new EventArgs());
      }
    }

    public event EventHandler SelectedChanged
    {
      add {
        selectedChanged_ += value;
      }
      remove {
        selectedChanged_ -= value;
      }
    }

    protected void InitializeComponent()
    {
      namelabel = new Label();

      this.SuspendLayout();

      // 
      // namelabel
      // 
      namelabel.AutoSize = true;
      namelabel.Location = new Point(4, 4);
      namelabel.Name = "namelabel";
      namelabel.TabIndex = 0;
      namelabel.TabStop = false;
      namelabel.Text = "Name";
      namelabel.Size = namelabel.GetPreferredSize(Size.Empty);

      // 
      // this
      // 
      this.AutoScaleMode = AutoScaleMode.None;
      this.BorderStyle = BorderStyle.FixedSingle;
      this.Controls.Add(this.namelabel);
      this.Name = "RadioGroup";
      this.Font = MyStyle.ListFont;
      var backcolor = SystemColors.Info;
      this.BackColor = backcolor;
      var forecolor = SystemColors.InfoText;
      this.ForeColor = forecolor;

      this.ResumeLayout(false);
      this.PerformLayout();
    }

    protected Size MaxRadioSize()
    {
      RadioButton[] rr = radios;
      // With no choices the group reserves no room for radios.
      if (rr.Length > 0)
      {
        Size maxsize = rr[0].GetPreferredSize(Size.Empty);
        int maxw = maxsize.Width;
        int maxh = maxsize.Height;

        int i = 1;
        if (i < rr.Length) { do {
          RadioButton r = rr[i];
          Size s = r.GetPreferredSize(Size.Empty);
          if (s.Width > maxw)
            maxw = s.Width;
          if (s.Height > maxh)
            maxh = s.Height;

          i += 1; } while (i < rr.Length);
        }

        return new Size(maxw, maxh);
      }

      return new Size(0, 0);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
      // set minimum size needed
      namelabel.Size = namelabel.GetPreferredSize(Size.Empty);
      namelabel.Location = new Point(3, 3);

      if (radios.Length > 0)
      {
        // Column width and row height split the area evenly after the title's height plus 6 is
        // reserved on top.
        int wx = (Width - 3) / ActualColumnCount;
        int hx = (Height - 6 - namelabel.Height) / ActualRowCount;
        int l = 0;

        int i = 0;
        Point rp = new Point(3, 0);
        RadioButton[] rr = radios;

        if (i < rr.Length) { do {
          RadioButton r = rr[i];
          r.Size = r.GetPreferredSize(Size.Empty);
          rp.Y = l * hx + namelabel.Height + 6;
          r.Location = rp;
          l += 1;
          // Buttons fill a column top to bottom. After rowcount_ of them the row counter resets
          // and X moves one column right, so RowCount 2 puts choices 0 and 1 in the first column
          // and 2 and 3 in the second.
          if (l == rowcount_)
          {
            l = 0;
            rp.X += wx;
          }

          i += 1;
          rr = radios; } while (i < rr.Length);
        }
      }
    }

    protected override void OnTextChanged(EventArgs e)
    {
      base.OnTextChanged(e);
      namelabel.Text = this.Text;
    }
    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      // The title gets bold italic and the choices regular, from the same family and size. Layout
      // runs again because the preferred sizes change.
      namelabel.Font = new Font(this.Font, FontStyle.Bold | FontStyle.Italic);

      int i = 0;
      RadioButton[] rr = radios;
      var nf = new Font(this.Font, FontStyle.Regular);
      if (i < rr.Length) { do {
        RadioButton r = rr[i];
        r.Font = nf;

        i += 1;
        rr = radios; } while (i < rr.Length);
      }

      PerformLayout();
    }
    protected override void OnForeColorChanged(EventArgs e)
    {
      namelabel.ForeColor = this.ForeColor;

      int i = 0;
      if (i < radios.Length) { do {
        radios[i].ForeColor = this.ForeColor;

        i += 1; } while (i < radios.Length);
      }
    }
    protected override void OnBackColorChanged(EventArgs e)
    {
      namelabel.BackColor = this.BackColor;

      int i = 0;
      if (i < radios.Length) { do {
        radios[i].BackColor = this.BackColor;

        i += 1; } while (i < radios.Length);
      }
    }

    //--- Block for custom function ---

    public string[] Choices
    {
      get {
        // Returns the button texts in order, or an empty array when there are no choices.
        RadioButton[] rr = radios;
        var c = rr.Length;
        string[] r = new string[c];

        int i = 0;
        if (i < c) { do {
          r[i] = rr[i].Text;
          rr = radios;
          i += 1; } while (i < c);
        }

        return r;
      }
      set {
        // Old buttons are disposed before the array is replaced, and Controls is rebuilt below
        // with the title first.
        int k = 0;
        if (k < radios.Length) { do {
          radios[k].Dispose();
          k += 1; } while (k < radios.Length);
        }

        radios = new RadioButton[value.Length];
        var nf = new Font(this.Font, FontStyle.Regular);

        int i = 0;
        if (i < radios.Length) { do {
          var r = new RadioButton();

          r.Name = value[i];
          r.AutoSize = true;
          r.CausesValidation = false;
          // The first choice starts checked. This is set before the CheckedChanged handler is
          // attached, so building the list raises nothing per button.
          r.Checked = i == 0;
          r.TabIndex = i;
          r.TabStop = true;

          r.Font = nf;
          var f = this.ForeColor;
          r.ForeColor = f;
          var b = this.BackColor;
          r.BackColor = b;
          r.Text = value[i];
          var s = r.GetPreferredSize(Size.Empty);
          r.Size = s;
          r.CheckedChanged += new EventHandler(radio_CheckedChanged);

          radios[i] = r;

          i += 1; } while (i < radios.Length);
        }

        SuspendLayout();
        Controls.Clear();
        Controls.Add(namelabel);
        Controls.AddRange(radios);
        ResumeLayout(true);
        // The selection is reset to index 0 and reported once, but only when there is at least one
        // choice.
        lastselected_ = 0;
        if (selectedChanged_ != null && radios.Length > 0)
          selectedChanged_(this, new EventArgs());
      }
    }

    public string Selected
    {
      get {
        // Returns the first checked button's text, or null when none is checked.
        int i = 0;
        RadioButton[] rr = radios;

        if (i < rr.Length) { do {
          if (rr[i].Checked)
          {
            return radios[i].Text;
          }

          i += 1;
          rr = radios; } while (i < rr.Length);
        }

        return null;
      }
      set {
        int i = 0;
        RadioButton[] rr = radios;

        if (i < rr.Length) { do {
          // Each button's Checked follows a text comparison, so a value that matches no choice,
          // such as null, leaves none checked.
          radios[i].Checked = (value == rr[i].Text);

          i += 1;
          rr = radios; } while (i < rr.Length);
        }
      }
    }
    public int SelectedIndex
    {
      get {
        int i = 0;
        RadioButton[] rr = radios;

        if (i < rr.Length) { do {
          if (rr[i].Checked)
          {
            return i;
          }

          i += 1;
          rr = radios; } while (i < rr.Length);
        }

        return -1;
      }
      set {
        int i = 0;
        RadioButton[] rr = radios;

        if (i < rr.Length) { do {
          // An index outside 0 to count-1, such as -1, unchecks every button.
          bool nw = i == value;
          radios[i].Checked = nw;

          i += 1;
          rr = radios; } while (i < rr.Length);
        }
      }
    }

    public int RowCount
    {
      get {
        return rowcount_;
      }
      set {
        // Layout reruns only when the value actually changes.
        if (value != rowcount_)
        {
          rowcount_ = value;
          PerformLayout();
        }
      }
    }

    public int ActualRowCount
    {
      get {
        int rc = radios.Length;
        int rows = rowcount_;
        // Rows actually used: the smaller of the choice count and rowcount_. Five choices with
        // RowCount 2 give 2, and one choice gives 1.
        int ar = rc <= rows ? rc : rows;

        return ar;
      }
    }
    public int ActualColumnCount
    {
      get {
        var rows = rowcount_;
        // Ceiling of choices over rowcount_: 5 choices with RowCount 2 give (2+5-1)/2 = 3 columns,
        // and no choices give 0.
        return (rows + radios.Length - 1) / rows;
      }
    }
  }

  /*
   *    States of SmartTextBox.parse:
   * 0 - empty string
   * 1 - "-"
   * 2 - unsigned integer
   * 3 - negative integer
   * 4 - integer followed by a dot
   * 5 - dot without an integer part
   * 6 - number with fraction digits
   * 7 - decimal number followed by "%"
   * 8 - integer followed by "/"
   * 9 - integer followed by "/-"
   * 10 - integer/integer
   * 11 - integer followed by "%"
   * -1 - rejected
   */

  public enum SmartTextType : int
  {
    Any,
    Positive,
    Integer,
    SingleFloat,
    Rational,
    Number,
    Percent
  };

  public class SmartTextBox : TextBox
  {
    protected SmartTextType type_;
    protected EventHandler activatehandler_;
    protected string goodtext_;
    protected UInt32 precision_;
    protected System.Threading.Timer resettimer_;

    /// <summary>
    /// Walks the text one character at a time through the state table above and returns the final
    /// state, or -1 at the first character no state accepts. For example, "-12/3" goes through
    /// 1,3,3,8,10 and "12.5%" through 2,2,4,6,7. "1.2.3" gives -1 because a dot is not allowed from
    /// state 6.
    /// </summary>
    protected static int parse(string s)
    {
      int state = 0;

      int i = 0, n = s.Length;
      if (i < n) { do {
        char c = s[i];

        switch (c)
        {
        // A percent sign is accepted only right after an integer or a decimal number. Nothing may
        // follow it, since states 7 and 11 accept no further character.
        case '%':

          switch (state)
          {
          case 2:
          case 3:
            state = 11;
            break;
          case 4:
          case 6:
            state = 7;
            break;
          default:
            return -1;
          }

          break;

        // A minus is allowed only at the start or right after the slash, so "--1" and "1-" are
        // rejected.
        case '-':

          switch (state)
          {
          case 0:
            state = 1;
            break;
          case 8:
            state = 9;
            break;
          default:
            return -1;
          }

          break;

        case '.':

          switch (state)
          {
          case 0:
          case 1:
            state = 5;
            break;
          case 2:
          case 3:
            state = 4;
            break;
          default:
            return -1;
          }

          break;

        case '/':

          switch (state)
          {
          case 2:
          case 3:
            state = 8;
            break;
          default:
            return -1;
          }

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

          switch (state)
          {
          case 0:
          case 2:
            state = 2;
            break;

          case 1:
          case 3:
            state = 3;
            break;

          case 4:
          case 5:
          case 6:
            state = 6;
            break;

          case 8:
          case 9:
          case 10:
            state = 10;
            break;

          default:
            return -1;
          }

          break;

        default:
          return -1;
        }

        i += 1; } while (i < n);
      }

      return state;
    }

    //--- Block for generic Control stuff ---

    protected virtual bool validatePartial(string v)
    {
      // Accepts text as typed so far, so unfinished prefixes like "-", "." or "3/" pass. Positive
      // allows only empty text or plain digits. Number takes decimals and fractions but no
      // percent, while Percent takes decimals and a trailing "%" but no fractions.
      switch (type_)
      {
      case SmartTextType.Any:
        return true;

      case SmartTextType.Positive:
        {
          int state = parse(v);
          switch (state)
          {
          case 0:
          case 2:
            return true;
          }
        }
        return false;

      case SmartTextType.Integer:
        {
          int state = parse(v);
          switch (state)
          {
          case 0:
          case 1:
          case 2:
          case 3:
            return true;
          }
        }
        return false;

      case SmartTextType.SingleFloat:
        {
          int state = parse(v);
          switch (state)
          {
          case 0:
          case 1:
          case 2:
          case 3:
          case 4:
          case 5:
          case 6:
            return true;
          }
        }
        return false;

      case SmartTextType.Rational:
        {
          int state = parse(v);
          switch (state)
          {
          case 0:
          case 1:
          case 2:
          case 3:
          case 8:
          case 9:
          case 10:
            return true;
          }
        }
        return false;

      case SmartTextType.Number:
        {
          int state = parse(v);
          switch (state)
          {
          case 0:
          case 1:
          case 2:
          case 3:
          case 4:
          case 5:
          case 6:

          case 8:
          case 9:
          case 10:
            return true;
          }
        }
        return false;

      case SmartTextType.Percent:
        {
          int state = parse(v);
          switch (state)
          {
          case 0:
          case 1:
          case 2:
          case 3:
          case 4:
          case 5:
          case 6:
          case 7:
          case 11:
            return true;
          }
        }
        return false;
      }

      return false;
    }

    // User override

    protected virtual void call_activate()
    {
      if (activatehandler_ != null)
      {
        activatehandler_(this, new EventArgs());
      }
    }

    // User functions

    public SmartTextType Type
    {
      get {
        return type_;
      }

      set {
        type_ = value;
      }
    }

    public EventHandler Activate
    {
      get {
        return activatehandler_;
      }

      set {
        activatehandler_ = value;
      }
    }

    public UInt32 Precision
    {
      get {
        return precision_;
      }
      set {
        precision_ = value;
      }
    }

    public SmartTextBox(SmartTextType t) :
      base()
    {
      type_ = t;
      activatehandler_ = null;
      goodtext_ = null;

      // Significant digits kept by setFloatValue.
      precision_ = 6;

      this.BackColor = Color.White;
    }

    public void setFloatValue(float v)
    {
      // The invariant culture makes the decimal separator ".", which the dot search below and
      // parse rely on.
      string s = v.ToString(CultureInfo.InvariantCulture);
      int precision = (int)precision_;

      // find significant fragment
      int b = 0;
      // The first loop stops b on the first nonzero digit and counts it. The second loop counts it
      // again as it walks, so the cut lands after precision_ significant digits, skipping the dot.
      // For example, 0.001234567 with precision 3 stops b at index 4, advances it to 7, and gives
      // 0.00123.
      if (0 < s.Length) { do {
        if (s[b] >= '1' && s[b] <= '9')
        {
          precision -= 1;
          break;
        }

        b += 1; } while (b < s.Length);
      }
      if (b < s.Length)
      {
        while (precision >= 0)
        {
          if (s[b] >= '0' && s[b] <= '9')
            precision -= 1;

          b += 1;
          if (b >= s.Length)
            break;
        }
      }

      // cut off the digits beyond precision, but not before the dot
      int dot = 0;
      if (0 < s.Length)
      {
        while (s[dot] != '.')
        {
          dot += 1;
          if (dot >= s.Length)
            break;
        }
      }

      // The cut never falls inside the integer part. With precision 3, 12345.67 stops b at 3 but
      // the dot is at 5, so "12345" is kept. Text without a dot, or with fewer digits than the
      // precision, is left whole.
      if (b < s.Length && dot < s.Length)
      {
        int cut = b > dot ? b : dot;
        s = s.Substring(0, cut);
      }

      if (type_ == SmartTextType.Percent)
      {
        s += "%";
      }
      // Recorded as the last good text, so a later rejected keystroke restores this value.
      goodtext_ = s;
      Text = s;
    }

    public float getFloatValue()
    {
      string s = Text;
      // Only complete numbers convert. Empty text, "-", ".", slash forms and unparsable text all
      // give 0, while "12.5%" reaches state 7, loses its sign and yields 12.5.
      switch (parse(s))
      {
      case 2:
      case 3:
      case 4:
      case 6:
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0;

      // cut the percent sign off
      case 7:
      case 11:
        return float.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float p) ? p : 0;
      }

      return 0;
    }

    public int getIntValue()
    {
      string s = Text;
      switch (parse(s))
      {
      case 2:
      case 3:
        // Parses with the current culture. Digits beyond the int range make TryParse fail, so the
        // result is 0.
        return int.TryParse(s, out int v) ? v : 0;
      }

      return 0;
    }

    public void setIntValue(int v)
    {
      string s = v.ToString();
      goodtext_ = s;
      Text = s;
    }

    public bool isRationalValue()
    {
      // This only looks for a slash, so "3/" counts as rational even though getRationalValue then
      // gives 3/1.
      return Text.IndexOf('/') >= 0;
    }

    /// <summary>
    /// Defaults to 0/1. A plain integer gives x/1, "3/" and "3/-" give 3/1, and "-6/4" gives -6/4
    /// unreduced. y keeps whatever parses, including 0.
    /// </summary>
    public unsafe void getRationalValue(int *x, int *y)
    {
      *x = 0; *y = 1;
      string s = Text;
      switch (parse(s))
      {
      case 2:
      case 3:
        int.TryParse(s, out *x);
        break;

      case 8:
      case 9:
      {
        int i = Text.IndexOf('/');
        int.TryParse(s.Substring(0, i), out *x);
        break;
      }

      case 10:
      {
        int i = Text.IndexOf('/');
        int.TryParse(s.Substring(0, i), out *x);
        if (!int.TryParse(s.Substring(i + 1), out *y))
          *y = 1;
        break;
      }
      }
    }

    public void setRationalValue(int x, int y)
    {
      string s = x.ToString() + "/" + y.ToString();
      goodtext_ = s;
      Text = s;
    }

    protected void ResetBackgroundInvoke(object o)
    {
      // The timer first calls this on a thread-pool thread, and BeginInvoke re-enters it on the UI
      // thread. There the colour is reset and the timer is disposed and cleared, so the next
      // rejection can start a new one.
      if (InvokeRequired)
      {
        object []args = new object[1];
        args[0] = o;
        BeginInvoke(new ResetBackgroundInvokeEvent(ResetBackgroundInvoke), args);

        return;
      }

      BackColor = Color.White;
      resettimer_.Dispose();
      resettimer_ = null;
    }

    protected override void WndProc(ref Message m)
    {
      // Every message other than a typed character goes straight to the base TextBox.
      if (m.Msg != 0x102)
      {
        base.WndProc(ref m);
        return;
      }

      /* WM_CHAR handler checks the text after the char is entered
       * and restores the last good text if it is rejected.
       */

      IntPtr wparam = m.WParam;
      char c = unchecked((char)wparam.ToInt32());

      // Enter runs Activate and is swallowed, so the box never receives the carriage return.
      if (c == 0x0D)
      {
        call_activate();
        return;
      }

      // The good text is taken lazily, so text assigned before the first keystroke still counts as
      // good.
      if(goodtext_ == null)
        goodtext_ = Text;

      // Caret position before the character, used to put the caret back if the edit is undone. It
      // is clamped because the restored text may be shorter.
      int s = this.SelectionStart;
      base.WndProc(ref m);

      string text = Text;

      if (validatePartial(text))
      {
        goodtext_ = text;
        return;
      }

      // restore as it was
      Text = goodtext_;
      if (s > goodtext_.Length)
        s = goodtext_.Length;
      this.Select(s, 0);

      // Flash the background and start a timer to set it back to its normal state
      BackColor = Color.Red;
      // Only one timer runs at a time, so a burst of rejected keys keeps the red until 50 ms after
      // the first rejection, not the last.
      if (resettimer_ == null)
      {
        // A period of Infinite makes the timer fire once.
        resettimer_ = new System.Threading.Timer(ResetBackgroundInvoke, null, 50, System.Threading.Timeout.Infinite);
      }
    }

    protected delegate void ResetBackgroundInvokeEvent(object o);

    protected override void OnLeave(EventArgs e)
    {
      base.OnLeave(e);
      // Losing focus also runs Activate, so a handler may see the same value both after Enter and
      // on leaving.
      call_activate();
    }
  }
}
