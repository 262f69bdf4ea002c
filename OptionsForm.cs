/*
 * Builds a dialog of buttons, check boxes, a format choice and two number boxes, each set from the
 * current MyStyle, ImageViewer, ImagePicker or Form1 value. Every handler writes straight back to
 * those settings. Font and colour changes also repaint the pickers and viewers that Form1 finds,
 * so nothing waits for Close. The two number boxes share one range-checking handler, and Close
 * runs it once more before the form goes away.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light {
// Tools > Options: the settings the program holds (MyStyle's fonts and colours,
// the viewers' and lists' switches); each change takes effect in the open
// windows at once, and MainSerializer keeps it in neglight.xml.
class OptionsForm : Form {
    /// <summary>
    /// The main window whose reuseViewer_ setting, fonts, pickers and viewers this form reads and
    /// changes.
    /// </summary>
    private Form1 main_;

    public OptionsForm(Form1 main)
    {
        main_ = main;
        // If building the controls throws, the half-built form is disposed before the exception
        // goes on to the caller.
        try {
        InitializeComponent();
        } catch {
            Dispose(true);
            throw;
        }
    }

    private Button MakeButton(string text, EventHandler click) {
        Button b = new Button();
        b.Font = MyStyle.SmallButtonFont;
        b.Text = text;
        // The 200-pixel width is also the column width that the layout and the Close button's
        // position assume.
        b.Size = new Size(200, MyStyle.SmallButtonFont.Height + 12);
        b.Click += click;
        return b;
    }

    private CheckBox MakeCheck(string text, bool value) {
        CheckBox c = new CheckBox();
        c.Font = MyStyle.LabelFont;
        c.Text = text;
        c.Checked = value;
        c.Size = new Size(410, MyStyle.LabelFont.Height + 8);
        // All four check boxes share one handler, which copies every box back at once.
        c.CheckedChanged += new EventHandler(check_Changed);
        return c;
    }

    private SmartTextBox MakeNumber(int value) {
        SmartTextBox t = new SmartTextBox(SmartTextType.Integer);
        t.Font = MyStyle.TextFont;
        t.Width = 80;
        t.setIntValue(value);
        t.Activate = new EventHandler(number_Activate);
        return t;
    }

    /// <summary>
    /// Controls are placed by hand in two 200-pixel columns with DialogMargin gaps. For the colour
    /// buttons, i % 2 picks the column and i / 2 the row, so the viewer background button (i = 3)
    /// lands right-hand on the second row. The Close button's right edge is the second column's
    /// right edge, 2 * (200 + m) + m, and the client size is taken from it.
    /// </summary>
    private void InitializeComponent() {
        this.SuspendLayout();

        this.basefontbutton = MakeButton("Base Font...", new EventHandler(basefontbutton_Click));
        this.pickerfontbutton = MakeButton("List Font...", new EventHandler(pickerfontbutton_Click));
        this.colorbuttons = new Button[] {
            MakeButton("List Text Color...", new EventHandler(colorbutton_Click)),
            MakeButton("List Background...", new EventHandler(colorbutton_Click)),
            MakeButton("List Header Color...", new EventHandler(colorbutton_Click)),
            MakeButton("Viewer Background...", new EventHandler(colorbutton_Click)) };
        this.reusecheck = MakeCheck("Show new images in the current viewer", main_.reuseViewer_);
        this.confirmsavecheck = MakeCheck("Ask before saving a changed image", ImageViewer.confirm_);
        this.orientationcheck = MakeCheck("Turn images upright by their orientation", ImageViewer.fixOrientation_);
        this.confirmmovecheck = MakeCheck("Ask before moving or copying files", ImagePicker.confirm_);

        this.suffixlist = new RadioGroup();
        this.suffixlist.Text = "Save As Format:";
        this.suffixlist.Choices = new string[] { "jpg", "bmp", "gif", "tif", "png", "nlt" };
        this.suffixlist.RowCount = 1;
        this.suffixlist.Selected = ImageViewer.saveSuffix_;
        this.suffixlist.SelectedChanged += new EventHandler(suffixlist_SelectedChanged);

        this.qualitylabel = new Label();
        this.qualitylabel.Font = MyStyle.LabelFont;
        this.qualitylabel.Text = "JPEG Quality:";
        this.qualitylabel.AutoSize = true;
        this.qualitytext = MakeNumber(ImageViewer.saveQuality_);

        this.grouplabel = new Label();
        this.grouplabel.Font = MyStyle.LabelFont;
        this.grouplabel.Text = "Group Seconds:";
        this.grouplabel.AutoSize = true;
        this.grouptext = MakeNumber(ImagePicker.groupThreshold_);

        this.closebutton = new Button();
        this.closebutton.Font = MyStyle.BigButtonFont;
        this.closebutton.Name = "closebutton";
        this.closebutton.Text = "Close";
        this.closebutton.Size = MyStyle.BigButtonSize;
        this.closebutton.BackColor = SystemColors.HotTrack;
        this.closebutton.ForeColor = SystemColors.HighlightText;
        this.closebutton.Click += new EventHandler(closebutton_Click);

        int m = MyStyle.DialogMargin;
        this.basefontbutton.Location = new Point(m, m);
        this.pickerfontbutton.Location = new Point(this.basefontbutton.Right + m, m);
        for (int i = 0; i < this.colorbuttons.Length; i++) {
            this.colorbuttons[i].Location = new Point(m + (i % 2) * (200 + m), this.basefontbutton.Bottom + m + (i / 2) * (this.basefontbutton.Height + m));
        }
        this.colorbuttons[1].BackColor = MyStyle.PickerBackColor;
        this.colorbuttons[1].ForeColor = MyStyle.PickerForeColor;
        this.colorbuttons[2].BackColor = MyStyle.PickerHeaderColor;
        this.colorbuttons[3].BackColor = MyStyle.ViewerBackColor;
        this.colorbuttons[3].ForeColor = Color.White;
        int y = this.colorbuttons[3].Bottom + m;
        foreach (CheckBox c in new CheckBox[] { this.reusecheck, this.confirmsavecheck, this.orientationcheck, this.confirmmovecheck }) {
            c.Location = new Point(m, y);
            y = c.Bottom + MyStyle.SmallMargin;
        }
        this.suffixlist.Location = new Point(m, y + m);
        this.suffixlist.Size = this.suffixlist.GetPreferredSize(Size.Empty);
        y = this.suffixlist.Bottom + m;
        this.qualitylabel.Location = new Point(m, y + 3);
        this.qualitytext.Location = new Point(m + 140, y);
        y = this.qualitytext.Bottom + m;
        this.grouplabel.Location = new Point(m, y + 3);
        this.grouptext.Location = new Point(m + 140, y);
        this.closebutton.Location = new Point(2 * (200 + m) + m - this.closebutton.Width, this.grouptext.Bottom + m);

        this.Controls.Add(this.basefontbutton);
        this.Controls.Add(this.pickerfontbutton);
        this.Controls.AddRange(this.colorbuttons);
        this.Controls.Add(this.reusecheck);
        this.Controls.Add(this.confirmsavecheck);
        this.Controls.Add(this.orientationcheck);
        this.Controls.Add(this.confirmmovecheck);
        this.Controls.Add(this.suffixlist);
        this.Controls.Add(this.qualitylabel);
        this.Controls.Add(this.qualitytext);
        this.Controls.Add(this.grouplabel);
        this.Controls.Add(this.grouptext);
        this.Controls.Add(this.closebutton);

        this.AutoScaleMode = AutoScaleMode.None;
        this.SizeGripStyle = SizeGripStyle.Hide;
        this.ClientSize = new Size(this.closebutton.Right + m, this.closebutton.Bottom + m);
        this.Icon = Turds.instance_.appicon_ico;
        this.Name = "OptionsForm";
        this.Text = "Options";
        this.Font = MyStyle.LabelFont;

        this.ResumeLayout(false);
    }

    /// <summary>
    /// The base font goes through MyStyle.SetBaseFont, then Form1.ResetFonts passes it on; Cancel
    /// changes nothing.
    /// </summary>
    private void basefontbutton_Click(object sender, EventArgs e) {
        FontDialog d = new FontDialog();
        d.Font = MyStyle.BaseFont;
        if (d.ShowDialog() == DialogResult.OK) {
            MyStyle.SetBaseFont(d.Font);
            main_.ResetFonts();
        }
    }

    private void pickerfontbutton_Click(object sender, EventArgs e) {
        FontDialog d = new FontDialog();
        d.Font = MyStyle.PickerFont;
        if (d.ShowDialog() == DialogResult.OK) {
            MyStyle.PickerFont = d.Font;
            foreach (ImagePicker p in main_.findAllPickers()) p.Font = d.Font;
        }
    }

    // The colour buttons, in order: list text, list background, list header, viewer background.
    private void colorbutton_Click(object sender, EventArgs e) {
        // The clicked button's index in colorbuttons picks its colour, because the colors array
        // lists them in the same order.
        int which = Array.IndexOf(this.colorbuttons, sender);
        Color[] colors = { MyStyle.PickerForeColor, MyStyle.PickerBackColor, MyStyle.PickerHeaderColor, MyStyle.ViewerBackColor };
        ColorDialog d = new ColorDialog();
        d.Color = colors[which];
        if (d.ShowDialog() != DialogResult.OK) return;
        SetColor(which, d.Color);
    }

    /// <summary>
    /// The list background button previews list text on list background, so cases 0 and 1 both
    /// repaint it. A value outside 0 to 3 changes no setting but still repaints every picker and
    /// viewer with the current colours.
    /// </summary>
    public void SetColor(int which, Color c) {
        switch (which) {
        case 0: MyStyle.PickerForeColor = c; this.colorbuttons[1].ForeColor = c; break;
        case 1: MyStyle.PickerBackColor = c; this.colorbuttons[1].BackColor = c; break;
        case 2: MyStyle.PickerHeaderColor = c; this.colorbuttons[2].BackColor = c; break;
        case 3: MyStyle.ViewerBackColor = c; this.colorbuttons[3].BackColor = c; break;
        }
        foreach (ImagePicker p in main_.findAllPickers()) {
            p.ForeColor = MyStyle.PickerForeColor;
            p.BackColor = MyStyle.PickerBackColor;
            p.HeaderColor = MyStyle.PickerHeaderColor;
        }
        foreach (ImageViewer v in main_.findAllViewers()) v.BackColor = MyStyle.ViewerBackColor;
    }

    private void check_Changed(object sender, EventArgs e) {
        main_.reuseViewer_ = this.reusecheck.Checked;
        ImageViewer.confirm_ = this.confirmsavecheck.Checked;
        ImageViewer.fixOrientation_ = this.orientationcheck.Checked;
        ImagePicker.confirm_ = this.confirmmovecheck.Checked;
    }

    private void suffixlist_SelectedChanged(object sender, EventArgs e) {
        ImageViewer.saveSuffix_ = this.suffixlist.Selected;
    }

    /// <summary>
    /// A quality outside 1 to 100, or a group time of zero or less, is refused and its box is reset
    /// to the value in use. Typing 150 for quality leaves saveQuality_ as it was and puts that
    /// value back.
    /// </summary>
    private void number_Activate(object sender, EventArgs e) {
        int q = this.qualitytext.getIntValue();
        if (q >= 1 && q <= 100) ImageViewer.saveQuality_ = q;
        this.qualitytext.setIntValue(ImageViewer.saveQuality_);
        if (this.grouptext.getIntValue() > 0) ImagePicker.groupThreshold_ = this.grouptext.getIntValue();
        this.grouptext.setIntValue(ImagePicker.groupThreshold_);
    }

    private void closebutton_Click(object sender, EventArgs e) {
        // Applies numbers that were typed but not yet activated before the form closes.
        number_Activate(sender, e);
        Close();
    }

    private Button basefontbutton;
    private Button pickerfontbutton;
    private Button[] colorbuttons;
    private CheckBox reusecheck;
    private CheckBox confirmsavecheck;
    private CheckBox orientationcheck;
    private CheckBox confirmmovecheck;
    private RadioGroup suffixlist;
    private Label qualitylabel;
    private SmartTextBox qualitytext;
    private Label grouplabel;
    private SmartTextBox grouptext;
    private Button closebutton;
};

}
