/*
 * A bordered user control that shows a caption label above a set of radio buttons built from a
 * string array. The buttons are arranged column by column, with RowCount buttons per column.
 * Setting Choices replaces every button and wires each one to a single CheckedChanged handler.
 * That handler compares the new selected index with the last one and raises SelectedChanged only
 * when it differs. GetPreferredSize and OnLayout both take their geometry from the largest
 * button's preferred size and the actual row and column counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
    public class RadioGroup : UserControl
    {
        protected int rowcount_;
        protected int lastselected_;
        protected EventHandler selectedChanged_;

        protected Label namelabel;
        protected RadioButton[] radios;

        public RadioGroup()
        {
            // If anything before ok is set throws, the partly built control is disposed in finally
            // before the exception continues.
            bool ok = false;
            try
            {
                rowcount_ = 1;
                // -1 means nothing has been reported yet, so the first checked button counts as a
                // change.
                lastselected_ = -1;
                selectedChanged_ = null;

                // An empty array rather than null, so layout and the properties can loop over it
                // before Choices is set.
                radios = new RadioButton[0];
                InitializeComponent();
                ok = true;
            }
            finally { if (!ok) base.Dispose(true); }
        }

        /// <summary>
        /// Width is the larger of caption width + 6 and columns × (widest button + 3) + 3. Height
        /// is caption height + rows × (tallest button + 3) + 6. For example, a 50×15 caption with
        /// buttons up to 60×17, five buttons and RowCount 2 gives 3 columns and 2 rows, so width is
        /// max(56, 192) = 192 and height is 15 + 40 + 6 = 61. A proposed size can only enlarge the
        /// result, and Int32.MaxValue in a dimension is ignored.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // name width / height
            Size sname = namelabel.GetPreferredSize(Size.Empty);

            Size radiosize = MaxRadioSize();

            var width = sname.Width +6; // at least name label
            var w = (radiosize.Width + 3) * ActualColumnCount + 3; // borders/spaces
            if (w > width) width = w;

            var height2 = (radiosize.Height + 3) * ActualRowCount; // radios
            var height = sname.Height + height2 + 6; //label, border, margin

            if (width < proposedSize.Width && proposedSize.Width != Int32.MaxValue) width = proposedSize.Width;
            if (height < proposedSize.Height && proposedSize.Height != Int32.MaxValue) height = proposedSize.Height;

            return new Size(width, height);
        }

        public override Size MinimumSize
        {
            get
            {
                // An empty proposal never enlarges the result, so the minimum equals the content
                // size.
                return GetPreferredSize(Size.Empty);
            }
        }

        /// <summary>
        /// Runs for every button whose Checked flag flips, including the one being unchecked.
        /// SelectedChanged is raised only when the first checked index differs from the last one
        /// reported.
        /// </summary>
        protected void radio_CheckedChanged(object sender, EventArgs e)
        {
            int sel = SelectedIndex;
            if (sel != lastselected_)
            {
                lastselected_ = sel;
                if (selectedChanged_ != null) selectedChanged_(this, new EventArgs());
            }
        }

        /// <summary>
        /// AutoScaleMode.None keeps the fixed pixel offsets used in GetPreferredSize and OnLayout
        /// from being rescaled.
        /// </summary>
        protected void InitializeComponent()
        {
            namelabel = new Label();
            this.SuspendLayout();
            // 
            // namelabel
            // 
            namelabel.AutoSize = true;
            namelabel.Location = new System.Drawing.Point(4, 4);
            namelabel.Name = "namelabel";
            namelabel.TabIndex = 0;
            namelabel.TabStop = false;
            namelabel.Text = "Name";
            namelabel.Size = namelabel.GetPreferredSize(Size.Empty);

            // 
            // myradiogroup
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(namelabel);
            this.Name = "RadioGroup";
            this.Font = MyStyle.ListFont;

            this.BackColor = System.Drawing.SystemColors.Info;
            this.ForeColor = System.Drawing.SystemColors.InfoText;

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Takes the per-axis maximum over all preferred sizes, so width and height may come from
        /// different buttons; with no buttons it returns 0×0.
        /// </summary>
        protected Size MaxRadioSize()
        {
            RadioButton[] rr = radios;
            if (rr.Length > 0)
            {
                RadioButton r = rr[0];
                Size s = r.GetPreferredSize(Size.Empty);
                int w = s.Width, h = s.Height;
                for (int i = 1; i < rr.Length; i++)
                {
                    r = rr[i];
                    s = r.GetPreferredSize(Size.Empty);
                    if (s.Width > w) w = s.Width;
                    if (s.Height > h) h = s.Height;
                }
                return new Size(w, h);
            }
            else
            {
                return new Size(0, 0);
            }
        }

        /// <summary>
        /// The cell width is the width minus 3, split among the columns; the cell height is the
        /// space under the caption, split among the rows. Buttons fill each column top to bottom,
        /// and x moves one cell right after every rowcount_ buttons: five buttons with RowCount 2
        /// give columns of 2, 2 and 1. Each button keeps its own preferred size rather than filling
        /// its cell.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            namelabel.Size = namelabel.GetPreferredSize(Size.Empty);
            namelabel.Location = new Point(3,3);

            // setup buttons
            if (radios.Length > 0)
            {
                int width = (this.Width - 3)/ActualColumnCount;
                int height = (this.Height - 6 - namelabel.Height) / ActualRowCount;

                int row = 0;
                int x = 3;
                foreach (var r in radios)
                {
                    r.Size = r.GetPreferredSize(Size.Empty);
                    r.Location = new Point(x, namelabel.Height + row * height + 6);

                    row = row + 1;
                    if (row == rowcount_)
                    {
                        row = 0;
                        x = x + width;
                    }
                }
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The control's Text is shown through the caption label.
            namelabel.Text = Text;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The caption gets a bold italic version of the font and the buttons a regular one;
            // layout is then redone because their preferred sizes change.
            namelabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
            Font small = new Font(Font, FontStyle.Regular);
            foreach (var r in radios)
            {
                r.Font = small;
            }
            PerformLayout();
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            // Colours are pushed down explicitly to the caption and to every button.
            namelabel.ForeColor = ForeColor;
            foreach (var r in radios)
            {
                r.ForeColor = ForeColor;
            }
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            namelabel.BackColor = BackColor;
            foreach (var r in radios)
            {
                r.BackColor = BackColor;
            }
        }

        public string[] Choices
        {
            get
            {
                var rr = radios;
                int count = rr.Length;
                var choices = new string[count];
                for (int i = 0; i < count; i++)
                {
                    choices[i] = rr[i].Text;
                }
                return choices;
            }
            // Disposes the old buttons, builds one auto-sized button per string and replaces the
            // whole Controls collection with the caption plus the new buttons.
            set
            {
                // kill all existing ones
                foreach (var r in radios) r.Dispose();
                this.radios = new RadioButton[value.Length];

                Font small = new Font(Font, FontStyle.Regular);
                for (int i=0; i<radios.Length; i++)
                {
                    RadioButton r = new RadioButton();
                    r.Name = value[i];
                    r.AutoSize = true;
                    r.CausesValidation = false;
                    // Checked is set before the handler is attached, so checking the first button
                    // raises nothing here; the explicit raise below covers it.
                    r.Checked = (i==0);
                    r.TabIndex = i;
                    r.TabStop = true;
                    r.Font = small;
                    r.ForeColor = ForeColor;
                    r.BackColor = BackColor;
                    r.Text = value[i];
                    r.Size = r.GetPreferredSize(Size.Empty);
                    r.CheckedChanged += new EventHandler(radio_CheckedChanged);
                    radios[i] = r;
                }

                this.SuspendLayout();

                Controls.Clear();
                Controls.Add(namelabel);
                Controls.AddRange(radios);

                // this is supposed to force a layout, but doesn't ?!
                this.ResumeLayout(true);

                // Matches the first button being checked. A new non-empty list always raises
                // SelectedChanged, even if index 0 was already selected.
                lastselected_ = 0;
                if (selectedChanged_ != null && radios.Length>0)
                {
                    selectedChanged_(this, new EventArgs());
                }
            }
        }

        public string Selected
        {
            // Returns the text of the first checked button, or null when none is checked.
            get
            {
                RadioButton[] rr = radios;
                for (int i = 0; i < rr.Length; i++)
                {
                    if (rr[i].Checked) return rr[i].Text;
                }
                return null;
            }
            set
            {
                RadioButton[] rr = radios;
                for (int i = 0; i < rr.Length; i++)
                {
                    // Checks every button whose text equals the value exactly; a value that
                    // matches nothing leaves all buttons unchecked.
                    rr[i].Checked = String.Equals(value, rr[i].Text);
                }
            }
        }

        public int SelectedIndex
        {
            get
            {
                RadioButton[] rr = radios;
                for (int i = 0; i < rr.Length; i++)
                {
                    if (rr[i].Checked) return i;
                }
                // Returns -1 when nothing is checked. Setting an index outside the range, such as
                // -1, unchecks every button.
                return -1;
            }
            set
            {
                RadioButton[] rr = radios;
                for (int i = 0; i < rr.Length; i++)
                {
                    rr[i].Checked = (i == value);
                }
            }
        }

        public int RowCount
        {
            get
            {
                return rowcount_;
            }
            set
            {
                // Sets the number of buttons per column, and lays out again only when the value
                // actually changes.
                if (value != rowcount_)
                {
                    rowcount_ = value;
                    PerformLayout();
                }
            }
        }

        public int ActualRowCount
        {
            get
            {
                int count = radios.Length, rows = rowcount_;
                // RowCount capped by the number of buttons, so RowCount 4 with 3 buttons uses 3
                // rows.
                return (count > rows) ? rows : count;
            }
        }

        public int ActualColumnCount
        {
            get
            {
                int rows = rowcount_;
                // Integer ceiling of buttons divided by RowCount: 5 buttons with RowCount 2 give 3
                // columns.
                return (radios.Length + rows - 1) / rows;
            }
        }

        /// <summary>
        /// Backed by the stored delegate so the class itself can raise it from radio_CheckedChanged
        /// and from the Choices setter.
        /// </summary>
        public event EventHandler SelectedChanged
        {
            add
            {
                selectedChanged_ += value;
            }
            remove
            {
                selectedChanged_ -= value;
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing) try { } finally { base.Dispose(true); }
            else base.Dispose(false);
        }
    }
}
