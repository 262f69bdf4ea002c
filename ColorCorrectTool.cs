/*
 * Builds a fixed-size Windows Forms panel of 24 colour-mapping rows, each pairing a "from" RGB
 * with a "to" RGB, and applies the resulting table to raw image layers. Each channel is held as a
 * 16-bit ushort value and shown in its text box as that value divided by 256. Rows are filled by
 * sampling the image with a click (StartDraw), by a colour dialog, by typed numbers, or by loading
 * an .rgbmap file. Each of these edit paths discards the row's cached brushes, frees the native
 * model with clearModel and invalidates the panel. perform rebuilds the native model from the
 * complete rows on its first call after such a change, then corrects every pixel of the layer in
 * place.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace light
{
    using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Runtime.ExceptionServices;
    
    internal unsafe partial class ColorCorrectTool : MouseTool, ImageTransform
    {
        /// <summary>
        /// Fixes the row count: textRows_ is sized from it, the layout stacks this many rows, and
        /// loading reads at most this many lines.
        /// </summary>
        private const int NUM_TEXT_ROWS = 24;

        /// <summary>
        /// If InitializeComponent throws, only the base part is disposed and the exception is
        /// rethrown, so no half-built tool is returned.
        /// </summary>
        public ColorCorrectTool(Control parent, string name, ImageDatabase imageData, ImageViewer currentview) : base(parent, name)
        {
            try
            {
                InitializeComponent(imageData);
                this.currentRow_ = 0;
                this.inUpdate_ = false;
                this.graph_ = null;
                this.gradbrush_ = null;
                this.model_ = null;
                this.lastview_ = currentview;
            }
            catch
            {
                // Calls base.Dispose rather than this.Dispose, so Cleanup, which walks every entry
                // of textRows_, never runs over a partly built array.
                base.Dispose(true);
                throw;
            }
        }
        
        [HandleProcessCorruptedStateExceptions()]
        protected override void  Dispose(bool disposing)
        {
            // On the disposing path the native model and the cached GDI objects are released
            // first; the finally still disposes the base if Cleanup throws.
            if (disposing)
            {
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
            {
                base.Dispose(false);
            }
        }
        
        /// <summary>
        /// Reuses the resize handler to dispose the cached Graphics, the gradient brush and every
        /// row's swatch brushes.
        /// </summary>
        private void  Cleanup()
        {
            this.clearModel();
            this.ColorCorrectTool_SizeChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates the column labels, the 24 rows of controls and the bottom buttons, and then lays
        /// them out. The tab order follows ctr. Each row control's Tag holds its row index j, which
        /// the handlers cast back to int. Row sizes come from the preferred sizes of row 0's arrow
        /// and red box, with a minimum width of 80. Each row sits 8 pixels below the bottom of the
        /// row above. Size, MinimumSize and MaximumSize are set to the same value, so the panel
        /// cannot be resized.
        /// </summary>
        protected void InitializeComponent(ImageDatabase imageData)
        {
            this.SuspendLayout();

            this.BackColor = System.Drawing.SystemColors.Control;
            this.Name = "ColorCorrectionTool";

            Label fromredlabel = new Label();
            fromredlabel.Font = MyStyle.LabelFont;
            fromredlabel.Text = "Red";
            fromredlabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(fromredlabel);

            Label fromgreenlabel = new Label();
            fromgreenlabel.Font = MyStyle.LabelFont;
            fromgreenlabel.Text = "Green";
            fromgreenlabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(fromgreenlabel);

            Label frombluelabel = new Label();
            frombluelabel.Font = MyStyle.LabelFont;
            frombluelabel.Text = "Blue";
            frombluelabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(frombluelabel);

            Label toredlabel = new Label();
            toredlabel.Font = MyStyle.LabelFont;
            toredlabel.Text = "Red";
            toredlabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(toredlabel);

            Label togreenlabel = new Label();
            togreenlabel.Font = MyStyle.LabelFont;
            togreenlabel.Text = "Green";
            togreenlabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(togreenlabel);

            Label tobluelabel = new Label();
            tobluelabel.Font = MyStyle.LabelFont;
            tobluelabel.Text = "Blue";
            tobluelabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(tobluelabel);

            Label desclabel = new Label();
            desclabel.Font = MyStyle.LabelFont;
            desclabel.Text = "Description";
            desclabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            Controls.Add(desclabel);

            int ctr = 0;
            this.textRows_ = new ColorCorrectTool.TextRow[ColorCorrectTool.NUM_TEXT_ROWS];
            for (int j = 0; j < ColorCorrectTool.NUM_TEXT_ROWS; ++j)
            {
                ColorCorrectTool.TextRow r = new ColorCorrectTool.TextRow();
                this.textRows_[j] = r;

                r.fromValid_ = false;
                r.toValid_ = false;

                Button xbutt = new Button();
                r.xButton_ = xbutt;

                xbutt.Font = MyStyle.BigButtonFont;
                xbutt.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
                xbutt.ForeColor = System.Drawing.Color.Red;
                xbutt.Text = "X";
                xbutt.TabIndex = ++ctr;
                xbutt.TabStop = true;
                Controls.Add(xbutt);
                xbutt.Tag = j;
                xbutt.Click += new EventHandler(this.xButton_Click);

                Button frombutton = new Button();
                r.fromButton_ = frombutton;

                frombutton.Font = MyStyle.BigButtonFont;
                frombutton.TabIndex = ++ctr;
                frombutton.TabStop = true;
                frombutton.Text = "...";
                frombutton.AutoSize = false;
                frombutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
                frombutton.ForeColor = System.Drawing.SystemColors.MenuText;
                Controls.Add(frombutton);
                frombutton.Tag = j;
                frombutton.Click += new EventHandler(this.frombutton_Click);

                SmartTextBox redtext = new SmartTextBox(SmartTextType.SingleFloat);
                r.fromRed_ = redtext;

                redtext.Font = MyStyle.TextFont;
                redtext.Precision = 6;
                redtext.TabIndex = ++ctr;
                redtext.TabStop = true;
                redtext.Tag = j;
                redtext.Enter += new EventHandler(this.ColorCorrectTool_Text_Enter);
                redtext.Leave += new EventHandler(this.ColorCorrectTool_Text_Activate);
                redtext.Activate += new EventHandler(this.ColorCorrectTool_Text_Activate);
                Controls.Add(redtext);

                SmartTextBox greentext = new SmartTextBox(SmartTextType.SingleFloat);
                r.fromGreen_ = greentext;

                greentext.Font = MyStyle.TextFont;
                greentext.Precision = 6;
                greentext.TabIndex = ++ctr;
                greentext.TabStop = true;
                greentext.Tag = j;
                greentext.Enter += new EventHandler(this.ColorCorrectTool_Text_Enter);
                greentext.Leave += new EventHandler(this.ColorCorrectTool_Text_Activate);
                greentext.Activate += new EventHandler(this.ColorCorrectTool_Text_Activate);
                Controls.Add(greentext);

                SmartTextBox bluetext = new SmartTextBox(SmartTextType.SingleFloat);
                r.fromBlue_ = bluetext;

                bluetext.Font = MyStyle.TextFont;
                bluetext.Precision = 6;
                bluetext.TabIndex = ++ctr;
                bluetext.TabStop = true;
                bluetext.Tag = j;
                bluetext.Enter += new EventHandler(this.ColorCorrectTool_Text_Enter);
                bluetext.Leave += new EventHandler(this.ColorCorrectTool_Text_Activate);
                bluetext.Activate += new EventHandler(this.ColorCorrectTool_Text_Activate);
                Controls.Add(bluetext);

                r.arrow_ = new Label();
                r.arrow_.Font = MyStyle.LabelFont;
                r.arrow_.Text = "=>";
                r.arrow_.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                Controls.Add(r.arrow_);

                Button tobutton = new Button();
                r.toButton_ = tobutton;

                tobutton.Font = MyStyle.BigButtonFont;
                tobutton.TabIndex = ++ctr;
                tobutton.TabStop = true;
                tobutton.Text = "...";
                tobutton.AutoSize = false;
                tobutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
                tobutton.ForeColor = System.Drawing.SystemColors.MenuText;
                Controls.Add(tobutton);
                tobutton.Tag = j;
                tobutton.Click += new EventHandler(this.tobutton_Click);

                SmartTextBox toredtext = new SmartTextBox(SmartTextType.SingleFloat);
                r.toRed_ = toredtext;

                toredtext.Font = MyStyle.TextFont;
                toredtext.Precision = 6;
                toredtext.TabIndex = ++ctr;
                toredtext.TabStop = true;
                toredtext.Tag = j;
                toredtext.Enter += new EventHandler(this.ColorCorrectTool_Text_Enter);
                toredtext.Leave += new EventHandler(this.ColorCorrectTool_Text_Activate);
                toredtext.Activate += new EventHandler(this.ColorCorrectTool_Text_Activate);
                Controls.Add(toredtext);

                SmartTextBox togreentext = new SmartTextBox(SmartTextType.SingleFloat);
                r.toGreen_ = togreentext;

                togreentext.Font = MyStyle.TextFont;
                togreentext.Precision = 6;
                togreentext.TabIndex = ++ctr;
                togreentext.TabStop = true;
                togreentext.Tag = j;
                togreentext.Enter += new EventHandler(this.ColorCorrectTool_Text_Enter);
                togreentext.Leave += new EventHandler(this.ColorCorrectTool_Text_Activate);
                togreentext.Activate += new EventHandler(this.ColorCorrectTool_Text_Activate);
                Controls.Add(togreentext);

                SmartTextBox tobluetext = new SmartTextBox(SmartTextType.SingleFloat);
                r.toBlue_ = tobluetext;

                tobluetext.Font = MyStyle.TextFont;
                tobluetext.Precision = 6;
                tobluetext.TabIndex = ++ctr;
                tobluetext.TabStop = true;
                tobluetext.Tag = j;
                tobluetext.Enter += new EventHandler(this.ColorCorrectTool_Text_Enter);
                tobluetext.Leave += new EventHandler(this.ColorCorrectTool_Text_Activate);
                tobluetext.Activate += new EventHandler(this.ColorCorrectTool_Text_Activate);
                Controls.Add(tobluetext);

                TextBox label = new TextBox();
                r.userlabel_ = label;

                label.Font = MyStyle.TextFont;
                label.TabIndex = ++ctr;
                label.TabStop = true;
                label.BackColor = System.Drawing.Color.White;
                label.AutoSize = false;
                label.Multiline = false;

                Controls.Add(label);
            }

            Button applybut = new Button();
            applybut.Font = MyStyle.BigButtonFont;
            applybut.BackColor = System.Drawing.SystemColors.HotTrack;
            applybut.ForeColor = System.Drawing.SystemColors.HighlightText;
            applybut.Name = "applybut";
            applybut.Text = "Apply";
            applybut.TabIndex = ++ctr;
            applybut.TabStop = true;
            this.Controls.Add(applybut);
            applybut.Click += new EventHandler(this.applybut_Click);

            Button savebut = new Button();
            savebut.Font = MyStyle.BigButtonFont;
            savebut.BackColor = System.Drawing.SystemColors.HotTrack;
            savebut.ForeColor = System.Drawing.SystemColors.HighlightText;
            savebut.Name = "savebut";
            savebut.Text = "Save...";
            savebut.TabIndex = ++ctr;
            savebut.TabStop = true;
            this.Controls.Add(savebut);
            savebut.Click += new EventHandler(this.savebut_Click);

            Button loadbut = new Button();
            loadbut.Font = MyStyle.BigButtonFont;
            loadbut.BackColor = System.Drawing.SystemColors.HotTrack;
            loadbut.ForeColor = System.Drawing.SystemColors.HighlightText;
            loadbut.Name = "loadbut";
            loadbut.Text = "Load...";
            loadbut.TabIndex = ++ctr;
            loadbut.TabStop = true;
            this.Controls.Add(loadbut);
            loadbut.Click += new EventHandler(this.loadbut_Click);

            Button userawbut = new Button();
            userawbut.Font = MyStyle.BigButtonFont;
            userawbut.BackColor = System.Drawing.SystemColors.HotTrack;
            userawbut.ForeColor = System.Drawing.SystemColors.HighlightText;
            userawbut.Name = "userawbut";
            userawbut.Text = "Use For Raw";
            userawbut.TabIndex = ++ctr;
            userawbut.TabStop = true;
            this.Controls.Add(userawbut);

            CheckBox updateleftcheck = new CheckBox();
            this.updateleftcheck_ = updateleftcheck;
            updateleftcheck.AutoSize = false;
            updateleftcheck.Text = "Update Left Side";
            updateleftcheck.Font = MyStyle.ListFont;
            updateleftcheck.BackColor = System.Drawing.SystemColors.Info;
            updateleftcheck.TabIndex = ++ctr;
            updateleftcheck.TabStop = true;
            this.Controls.Add(updateleftcheck);

            CheckBox updaterightcheck = new CheckBox();
            this.updaterightcheck_ = updaterightcheck;
            updaterightcheck.AutoSize = false;
            updaterightcheck.Text = "Update Right Side";
            updaterightcheck.Font = MyStyle.ListFont;
            updaterightcheck.BackColor = System.Drawing.SystemColors.Info;
            updaterightcheck.TabIndex = ctr + 1;
            updaterightcheck.TabStop = true;
            this.Controls.Add(updaterightcheck);

            Size arrowsz = this.textRows_[0].arrow_.GetPreferredSize(Size.Empty);

            Size textsz = this.textRows_[0].fromRed_.GetPreferredSize(Size.Empty);
            if (textsz.Width < 80)
            {
                textsz.Width = 80;
            }

            fromredlabel.Size = textsz;
            fromredlabel.Location = new Point(8, 8);

            int texttop = fromredlabel.Bottom;

            for (int r = 0; r < ColorCorrectTool.NUM_TEXT_ROWS; ++r)
            {
                this.textRows_[r].xButton_.Size = new Size(textsz.Height, textsz.Height);
                this.textRows_[r].xButton_.Location = new Point(8, 8 + texttop);

                this.textRows_[r].fromButton_.Size = new Size(textsz.Height + 10, textsz.Height);
                this.textRows_[r].fromButton_.Location = new Point(this.textRows_[r].xButton_.Right + 8, 8 + texttop);

                this.textRows_[r].fromRed_.Size = textsz;
                this.textRows_[r].fromRed_.Location = new Point(this.textRows_[r].fromButton_.Right + 8, 8 + texttop);

                this.textRows_[r].fromGreen_.Size = textsz;
                this.textRows_[r].fromGreen_.Location = new Point(this.textRows_[r].fromRed_.Right + 8, 8 + texttop);

                this.textRows_[r].fromBlue_.Size = textsz;
                this.textRows_[r].fromBlue_.Location = new Point(this.textRows_[r].fromGreen_.Right + 8, 8 + texttop);

                this.textRows_[r].fromPreview_ = new Rectangle(this.textRows_[r].fromBlue_.Right + 6, 6 + texttop, textsz.Height + 4, textsz.Height + 4);

                this.textRows_[r].arrow_.Size = arrowsz;
                this.textRows_[r].arrow_.Location = new Point(this.textRows_[r].fromPreview_.Right + 6, 8 + texttop);

                this.textRows_[r].toPreview_ = new Rectangle(this.textRows_[r].arrow_.Right + 6, 6 + texttop, textsz.Height + 4, textsz.Height + 4);

                this.textRows_[r].toButton_.Size = new Size(textsz.Height + 10, textsz.Height);
                this.textRows_[r].toButton_.Location = new Point(this.textRows_[r].toPreview_.Right + 6, 8 + texttop);

                this.textRows_[r].toRed_.Size = textsz;
                this.textRows_[r].toRed_.Location = new Point(this.textRows_[r].toButton_.Right + 8, 8 + texttop);

                this.textRows_[r].toGreen_.Size = textsz;
                this.textRows_[r].toGreen_.Location = new Point(this.textRows_[r].toRed_.Right + 8, 8 + texttop);

                this.textRows_[r].toBlue_.Size = textsz;
                this.textRows_[r].toBlue_.Location = new Point(this.textRows_[r].toGreen_.Right + 8, 8 + texttop);

                this.textRows_[r].userlabel_.Height = textsz.Height;
                this.textRows_[r].userlabel_.Width = 120;
                this.textRows_[r].userlabel_.Location = new Point(this.textRows_[r].toBlue_.Right + 8, 8 + texttop);

                texttop = this.textRows_[r].toBlue_.Bottom;
            }

            fromredlabel.Location = new Point(this.textRows_[0].fromRed_.Left, 8);

            fromgreenlabel.Size = textsz;
            fromgreenlabel.Location = new Point(this.textRows_[0].fromGreen_.Left, 8);
            frombluelabel.Size = textsz;
            frombluelabel.Location = new Point(this.textRows_[0].fromBlue_.Left, 8);

            toredlabel.Size = textsz;
            toredlabel.Location = new Point(this.textRows_[0].toRed_.Left, 8);
            togreenlabel.Size = textsz;
            togreenlabel.Location = new Point(this.textRows_[0].toGreen_.Left, 8);
            tobluelabel.Size = textsz;
            tobluelabel.Location = new Point(this.textRows_[0].toBlue_.Left, 8);

            desclabel.Size = this.textRows_[0].userlabel_.Size;
            desclabel.Location = new Point(this.textRows_[0].userlabel_.Left, 8);

            applybut.Size = applybut.GetPreferredSize(Size.Empty);
            applybut.Location = new Point(8, texttop + 8);

            savebut.Size = savebut.GetPreferredSize(Size.Empty);
            savebut.Location = new Point(applybut.Right + 8, texttop + 8);

            loadbut.Size = loadbut.GetPreferredSize(Size.Empty);
            loadbut.Location = new Point(savebut.Right + 8, texttop + 8);

            userawbut.Size = userawbut.GetPreferredSize(Size.Empty);
            userawbut.Location = new Point(loadbut.Right + 8, texttop + 8);

            updateleftcheck.Size = updateleftcheck.GetPreferredSize(Size.Empty);
            updateleftcheck.Height = userawbut.Height;
            updateleftcheck.Location = new Point(userawbut.Right + 8, texttop + 8);
            updateleftcheck.Checked = true;

            updaterightcheck.Size = updaterightcheck.GetPreferredSize(Size.Empty);
            updaterightcheck.Height = userawbut.Height;
            updaterightcheck.Location = new Point(updateleftcheck.Right + 8, texttop + 8);
            updaterightcheck.Checked = true;

            this.Size = this.MinimumSize = this.MaximumSize = new Size(this.textRows_[ColorCorrectTool.NUM_TEXT_ROWS - 1].userlabel_.Right + 8, applybut.Bottom + 8);

            this.Paint += new PaintEventHandler(this.ColorCorrectTool_Paint);
            this.Closed += new FocusableControl.ClosedEventHandler(this.ColorCorrectTool_Closed);
            this.SizeChanged += new EventHandler(this.ColorCorrectTool_SizeChanged);

            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        /// <summary>
        /// Frees the native model and nulls the pointer, so the next perform rebuilds it from the
        /// current rows. When no model exists, the call does nothing.
        /// </summary>
        public void  clearModel()
        {
			unsafe
			{
                ColorCorrectModel* m = this.model_;
				if (m != null)
				{
					Module1.DeleteColorCorrectModel(m);
					this.model_ = null;
				}
			}
        }
        
        /// <summary>
        /// Forgets the viewer so that Apply does nothing after the tool is closed.
        /// </summary>
        public void  ColorCorrectTool_Closed(FocusableControl c)
        {
            this.lastview_ = null;
            this.clearModel();
        }
        
        public override string GetFormTitle()
        {
            return "Color Correction Tool";
        }
        
        public override Cursor GetCursor()
        {
            return Turds.instance_.ColorSample_cur;
        }
        
        /// <summary>
        /// Dragging does nothing; only StartDraw samples the image.
        /// </summary>
        public override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            return 0;
        }
        
        public override int EndDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            return 0;
        }
        
        /// <summary>
        /// Only disposes and nulls the objects here; Paint recreates graph_ and drawPreview
        /// recreates the brushes when they are next needed.
        /// </summary>
        public void  ColorCorrectTool_SizeChanged(object sender, EventArgs e)
        {
            if (this.graph_ != null)
            {
                this.graph_.Dispose();
                this.graph_ = null;
            }
            if (this.gradbrush_ != null) this.gradbrush_.Dispose();
            this.gradbrush_ = null;
            for (int r = 0; r < this.textRows_.Length; ++r)
            {
                ColorCorrectTool.TextRow t = this.textRows_[r];
                if (t.fromBrush_ != null) t.fromBrush_.Dispose();
                t.fromBrush_ = null;
                if (t.toBrush_ != null) t.toBrush_.Dispose();
                t.toBrush_ = null;
            }
        }
        
        /// <summary>
        /// Draws through its own cached CreateGraphics surface instead of e.Graphics; that surface
        /// lives until the next size change.
        /// </summary>
        public void  ColorCorrectTool_Paint(object sender, PaintEventArgs e)
        {
            if (this.graph_ == null)
            {
                this.graph_ = this.CreateGraphics();
            }
            this.drawPreview();
        }
        
        /// <summary>
        /// Writes one line per row whose two sides are both valid. Each line holds six decimal
        /// ushort values separated by spaces, an optional label and then '\n'. The stored 16-bit
        /// values are written, not the box text, so a box showing 1.5 is saved as 384.
        /// </summary>
        public void  savebut_Click(object sender, EventArgs e)
        {
            int i = 0;
            for (int r = 0; r < this.textRows_.Length; ++r)
            {
                ColorCorrectTool.TextRow t = this.textRows_[r];
                if (t.fromValid_ && t.toValid_) ++i;
            }
            // Refuses to create a file when no row is complete.
            if (i == 0)
            {
                System.Windows.Forms.MessageBox.Show("No valid rows in color map", "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return;
            }

            System.IO.FileStream fs = null;
            try
            {
                SaveFileDialog dlg = new SaveFileDialog();

                dlg.Filter = "RGB Map|*.rgbmap";

                dlg.InitialDirectory = ColorCorrectTool.WorkingDirectory;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                string name = dlg.FileName;
                // Remembers the chosen folder in the shared static, so that later save and load
                // dialogs in any instance open there.
                ColorCorrectTool.WorkingDirectory = System.IO.Directory.GetParent(name).FullName;

                fs = new System.IO.FileStream(name, System.IO.FileMode.Create);
				System.IO.StreamWriter tw = new System.IO.StreamWriter(fs, new System.Text.UTF8Encoding());

                for (int r = 0; r < this.textRows_.Length; ++r)
                {
                    ColorCorrectTool.TextRow t = this.textRows_[r];
                    // Rows with only one valid side are skipped, so the saved lines are packed
                    // together; after loading, they fill rows 0 onward with no gaps.
                    if (t.fromValid_ && t.toValid_)
                    {
                        uint fromred = t.fromRedVal_;
                        tw.Write(fromred.ToString());
                        tw.Write(' ');
                        uint fromgreen = t.fromGreenVal_;
                        tw.Write(fromgreen.ToString());
                        tw.Write(' ');
                        uint fromblue = t.fromBlueVal_;
                        tw.Write(fromblue.ToString());
                        tw.Write(' ');

                        uint tored = t.toRedVal_;
                        tw.Write(tored.ToString());
                        tw.Write(' ');
                        uint togreen = t.toGreenVal_;
                        tw.Write(togreen.ToString());
                        tw.Write(' ');
                        uint toblue = t.toBlueVal_;
                        tw.Write(toblue.ToString());

                        // The label may contain spaces; the loader joins every field from the
                        // seventh onward with single spaces, which gives back the text as written.
                        string label = t.userlabel_.Text;
                        if (label != null && label.Length > 0)
                        {
                            tw.Write(' ');
                            tw.Write(label);
                        }
                        tw.Write('\n');
                    }
                }

                // tw is never closed, so without this Flush its buffered text might not reach fs
                // before fs.Close below.
                tw.Flush();
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
            // Runs after the catch, so the stream is closed on failure too; on a cancelled dialog
            // fs is still null.
            if (fs != null)
			{
				fs.Close();
			}
        }
        
        /// <summary>
        /// While inUpdate_ is true, ColorCorrectTool_Text_Activate returns at once, so it does not
        /// reread the boxes while they are being filled.
        /// </summary>
        public void  loadbut_Click(object sender, EventArgs e)
        {
            this.inUpdate_ = true;

            System.IO.FileStream fs = null;
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();

                dlg.Filter = "RGB Map|*.rgbmap";

                dlg.InitialDirectory = ColorCorrectTool.WorkingDirectory;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    // Cleared here because this early return skips the reset at the end of the
                    // method.
                    this.inUpdate_ = false;
                    return;
                }

                string name = dlg.FileName;
                ColorCorrectTool.WorkingDirectory = System.IO.Directory.GetParent(name).FullName;

                fs = new System.IO.FileStream(name, System.IO.FileMode.Open);
				System.IO.StreamReader tr = new System.IO.StreamReader(fs, new System.Text.UTF8Encoding());

                int r;
                // Fills rows in file order and stops at end of file, at a line with fewer than six
                // space-separated fields, or after 24 rows. A number that fails to parse throws
                // into the catch; rows already filled keep their new values and the later rows are
                // left as they were.
                for (r = 0; r < this.textRows_.Length; ++r)
                {
                    string line = tr.ReadLine();
                    if (line == null) break;

                    string[] parts = line.Split(' ', '\n');
                    if (parts.Length < 6) break;

                    ColorCorrectTool.TextRow t = this.textRows_[r];
                    uint temp;
                    // The box shows the stored value divided by 256, so 32768 appears as 128.
                    temp = uint.Parse(parts[0]);
                    t.fromRedVal_ = (ushort)temp;
                    t.fromRed_.setFloatValue(temp * (1f / 256f));

                    temp = uint.Parse(parts[1]);
                    t.fromGreenVal_ = (ushort)temp;
                    t.fromGreen_.setFloatValue(temp * (1f / 256f));

                    temp = uint.Parse(parts[2]);
                    t.fromBlueVal_ = (ushort)temp;
                    t.fromBlue_.setFloatValue(temp * (1f / 256f));

                    t.fromValid_ = true;
                    if (t.fromBrush_ != null) t.fromBrush_.Dispose();
                    t.fromBrush_ = null;

                    temp = uint.Parse(parts[3]);
                    t.toRedVal_ = (ushort)temp;
                    t.toRed_.setFloatValue(temp * (1f / 256f));

                    temp = uint.Parse(parts[4]);
                    t.toGreenVal_ = (ushort)temp;
                    t.toGreen_.setFloatValue(temp * (1f / 256f));

                    temp = uint.Parse(parts[5]);
                    t.toBlueVal_ = (ushort)temp;
                    t.toBlue_.setFloatValue(temp * (1f / 256f));

                    t.toValid_ = true;
                    if (t.toBrush_ != null) t.toBrush_.Dispose();
                    t.toBrush_ = null;

                    // Fields after the sixth are joined back into the label with single spaces; a
                    // line with exactly six fields clears the label.
                    if (parts.Length > 6)
                    {
                        string label = parts[6];
                        for (int i = 7; i < parts.Length; ++i)
                        {
                            label += ' ';
                            label += parts[i];
                        }
                        t.userlabel_.Text = label;
                    }
                    else t.userlabel_.Text = "";
                }

                // null out rest
                for (; r < this.textRows_.Length; ++r)
                {
                    ColorCorrectTool.TextRow t = this.textRows_[r];
                    // clear does not touch the label, so the label is emptied separately.
                    t.clear();
                    t.userlabel_.Text = "";
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Load Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
            if (fs != null)
			{
				fs.Close();
			}

            this.inUpdate_ = false;
            // Drops the model so that the next perform uses the loaded rows.
            this.clearModel();
            this.Invalidate();
        }
        
        public override void CurrentViewer(ImageViewer viewer)
        {
            this.lastview_ = viewer;
        }

        // A click in the image samples the colour around it into the current
        // row, on the sides the "Update" boxes allow.
        public override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
        {
            this.lastview_ = viewer;
            // The click point is truncated to a pixel, and pixels within SAMPLE_RADIUS of it are
            // averaged.
            int cx = (int)where.X, cy = (int)where.Y, rad = ColorCorrectTool.SAMPLE_RADIUS;
            ulong r = 0, g = 0, b = 0, n = 0;
            // Both loops are clipped to the image bounds, so a click near an edge averages only
            // the part of the disc that lies inside the image.
            for (int y = Math.Max(cy - rad, 0); y <= Math.Min(cy + rad, image->height_ - 1); ++y)
            {
                for (int x = Math.Max(cx - rad, 0); x <= Math.Min(cx + rad, image->width_ - 1); ++x)
                {
                    // Skips the corners of the square that fall outside the circle.
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > rad * rad) continue;
                    RawLayerPixel* p = image->target_ + (y * image->width_ + x);
                    r += p->red_;
                    g += p->green_;
                    b += p->blue_;
                    ++n;
                }
            }
            // n is 0 only when no pixel of the disc lies inside the image, for example after a
            // click far outside it; nothing changes then.
            if (n == 0) return 0;
            // Integer average of each channel, sent to the current row on the sides whose
            // checkboxes are ticked; with both boxes unticked takeValues sets nothing.
            this.textRows_[this.currentRow_].takeValues((ushort)(r / n), (ushort)(g / n), (ushort)(b / n), this.updateleftcheck_.Checked, this.updaterightcheck_.Checked);
            this.clearModel();
            this.Invalidate();
            return 0;
        }

        /// <summary>
        /// Changes the layer in place and returns the same pointer. The map is sized for all rows,
        /// but only rows with both sides valid are added to it. The map is deleted once the model
        /// has been created from it.
        /// </summary>
        public virtual RawLayer* perform(RawLayer* l)
        {
            if (this.model_ == null)
            {
                ColorCorrectMap* map = Module1.NewColorCorrectMap((uint)this.textRows_.Length);
                for (int r = 0; r < this.textRows_.Length; ++r)
                {
                    ColorCorrectTool.TextRow t = this.textRows_[r];
                    if (t.fromValid_ && t.toValid_)
                    {
                        Module1.ColorCorrectMapAdd(map, t.fromRedVal_, t.fromGreenVal_, t.fromBlueVal_, t.toRedVal_, t.toGreenVal_, t.toBlueVal_);
                    }
                }
                this.model_ = Module1.NewColorCorrectModel(map);
                Module1.DeleteColorCorrectMap(map);
            }
            // The pixels are walked as width × height entries that follow one another from
            // target_.
            int n = l->width_ * l->height_;
            for (int i = 0; i < n; ++i)
            {
                Module1.ColorCorrectPixel(this.model_, l->target_ + i);
            }
            return l;
        }

        /// <summary>
        /// Empties both sides of the clicked row and drops the model so that the row no longer
        /// takes part.
        /// </summary>
        public void xButton_Click(object sender, EventArgs e)
        {
            ColorCorrectTool.TextRow t = this.textRows_[(int)((Control)sender).Tag];
            t.clear();
            t.userlabel_.Text = "";
            this.clearModel();
            this.Invalidate();
        }

        public void frombutton_Click(object sender, EventArgs e)
        {
            this.pickColor((int)((Control)sender).Tag, true);
        }

        public void tobutton_Click(object sender, EventArgs e)
        {
            this.pickColor((int)((Control)sender).Tag, false);
        }

        /// <summary>
        /// The dialog works in 8 bits, so it is seeded with value &gt;&gt; 8 (for example 0x8040
        /// shows as 0x80). The chosen colour is stored as c &lt;&lt; 8 (128 becomes 32768), so the
        /// low byte is lost.
        /// </summary>
        private void pickColor(int row, bool from)
        {
            ColorCorrectTool.TextRow t = this.textRows_[row];
            ColorDialog dlg = new ColorDialog();
            dlg.FullOpen = true;
            // The "from" and "to" custom colour sets are kept apart and shared by all instances.
            int[] custom = from ? ColorCorrectTool.fromCustomColors_ : ColorCorrectTool.toCustomColors_;
            if (custom != null) dlg.CustomColors = custom;
            if (from ? t.fromValid_ : t.toValid_)
            {
                dlg.Color = from ? Color.FromArgb(t.fromRedVal_ >> 8, t.fromGreenVal_ >> 8, t.fromBlueVal_ >> 8) : Color.FromArgb(t.toRedVal_ >> 8, t.toGreenVal_ >> 8, t.toBlueVal_ >> 8);
            }
            if (dlg.ShowDialog() != DialogResult.OK) return;
            if (from) ColorCorrectTool.fromCustomColors_ = dlg.CustomColors;
            else ColorCorrectTool.toCustomColors_ = dlg.CustomColors;
            Color c = dlg.Color;
            // Sets only the side whose button was clicked.
            t.takeValues((ushort)(c.R << 8), (ushort)(c.G << 8), (ushort)(c.B << 8), from, !from);
            // The edited row becomes current, so it gets the red outline and receives the next
            // image sample.
            this.currentRow_ = row;
            this.clearModel();
            this.Invalidate();
        }

        public void applybut_Click(object sender, EventArgs e)
        {
            // Does nothing until a viewer has been recorded, and nothing after the tool has been
            // closed.
            if (this.lastview_ != null)
            {
                this.lastview_.Apply(this, false);
            }
        }

        public void ColorCorrectTool_Text_Enter(object sender, EventArgs e)
        {
            // Focusing any field of a row makes that row the target of the next image sample;
            // Invalidate redraws the outline.
            this.currentRow_ = (int)((Control)sender).Tag;
            this.Invalidate();
        }

        // A side of the row counts only when its three fields hold numbers; a
        // field left without one takes back the last value taken.
        public void ColorCorrectTool_Text_Activate(object sender, EventArgs e)
        {
            if (this.inUpdate_) return;
            ColorCorrectTool.TextRow t = this.textRows_[(int)((Control)sender).Tag];
            // Uses the non-short-circuit & so that all three readValue calls run, and each box is
            // restored or stored even when an earlier one fails. A side that was invalid becomes
            // valid only when all three boxes parse.
            t.fromValid_ = ColorCorrectTool.readValue(t.fromRed_, ref t.fromRedVal_, t.fromValid_)
                & ColorCorrectTool.readValue(t.fromGreen_, ref t.fromGreenVal_, t.fromValid_)
                & ColorCorrectTool.readValue(t.fromBlue_, ref t.fromBlueVal_, t.fromValid_);
            t.toValid_ = ColorCorrectTool.readValue(t.toRed_, ref t.toRedVal_, t.toValid_)
                & ColorCorrectTool.readValue(t.toGreen_, ref t.toGreenVal_, t.toValid_)
                & ColorCorrectTool.readValue(t.toBlue_, ref t.toBlueVal_, t.toValid_);
            if (t.fromBrush_ != null) t.fromBrush_.Dispose();
            t.fromBrush_ = null;
            if (t.toBrush_ != null) t.toBrush_.Dispose();
            t.toBrush_ = null;
            this.clearModel();
            this.Invalidate();
        }

        /// <summary>
        /// A parsed number is multiplied by 256, clamped to 0..65535 and truncated. For example,
        /// "1.5" gives 384, "300" gives 65535 and "-2" gives 0. Parsing uses the invariant culture,
        /// so the decimal separator is always '.'. On a parse failure, a side that was valid gets
        /// its box rewritten from the stored value.
        /// </summary>
        private static bool readValue(SmartTextBox box, ref ushort value, bool valid)
        {
            float f;
            if (float.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f))
            {
                value = (ushort)Math.Max(0f, Math.Min(65535f, f * 256f));
                return true;
            }
            if (valid) box.setFloatValue(value * (1f / 256f));
            return valid;
        }

        // Paints each row's "from" and "to" swatches; a side without a colour
        // shows the grey ramp.
        private void drawPreview()
        {
            // Nothing is drawn until Paint has created graph_.
            if (this.graph_ == null) return;
            if (this.gradbrush_ == null)
            {
                // The gradient is defined on row 0's "from" swatch and is then reused for every
                // swatch.
                this.gradbrush_ = new System.Drawing.Drawing2D.LinearGradientBrush(this.textRows_[0].fromPreview_, Color.White, Color.Black, 45f);
            }
            for (int r = 0; r < this.textRows_.Length; ++r)
            {
                ColorCorrectTool.TextRow t = this.textRows_[r];
                // Brush colours use the high byte of each 16-bit channel, so 384 >> 8 gives 1.
                if (t.fromValid_ && t.fromBrush_ == null) t.fromBrush_ = new SolidBrush(Color.FromArgb(t.fromRedVal_ >> 8, t.fromGreenVal_ >> 8, t.fromBlueVal_ >> 8));
                if (t.toValid_ && t.toBrush_ == null) t.toBrush_ = new SolidBrush(Color.FromArgb(t.toRedVal_ >> 8, t.toGreenVal_ >> 8, t.toBlueVal_ >> 8));
                this.graph_.FillRectangle(t.fromValid_ ? t.fromBrush_ : this.gradbrush_, t.fromPreview_);
                this.graph_.FillRectangle(t.toValid_ ? t.toBrush_ : this.gradbrush_, t.toPreview_);
                // A red outline marks the current row; the other rows get black.
                this.graph_.DrawRectangle(r == this.currentRow_ ? Pens.Red : Pens.Black, t.fromPreview_);
                this.graph_.DrawRectangle(r == this.currentRow_ ? Pens.Red : Pens.Black, t.toPreview_);
            }
        }
        
        /// <summary>
        /// Public, static and mutable, so a change affects sampling in every instance.
        /// </summary>
        public static int SAMPLE_RADIUS = 10;
        public ColorCorrectTool.TextRow[] textRows_;
        public int currentRow_;
        public bool inUpdate_;
        /// <summary>
        /// Comes from CreateGraphics; it is disposed on resize and recreated by Paint.
        /// </summary>
        public Graphics graph_;
        public Brush gradbrush_;
        /// <summary>
        /// Native model owned by this tool; null means perform must rebuild it, and clearModel
        /// frees it.
        /// </summary>
        public unsafe ColorCorrectModel* model_;
        public ImageViewer lastview_;
        public CheckBox updateleftcheck_;
        public CheckBox updaterightcheck_;
        /// <summary>
        /// Stay null until the first confirmed colour dialog on each side.
        /// </summary>
        public static int[] fromCustomColors_ = null;
        public static int[] toCustomColors_ = null;

        /// <summary>
        /// On first read with nothing set, falls back to the process's current directory.
        /// </summary>
        public static string WorkingDirectory
        {
            get
            {
                if (ColorCorrectTool.workingDir_ == null)
                {
                    ColorCorrectTool.workingDir_ = System.IO.Directory.GetCurrentDirectory();
                }

                return ColorCorrectTool.workingDir_;
            }
            set
            {
                ColorCorrectTool.workingDir_ = value;
            }
        }
        
        public static string workingDir_ = null;
        
        /// <summary>
        /// Holds one mapping row: its controls, its 16-bit channel values, its swatch rectangles
        /// and its cached brushes. The Val_ fields, not the box text, are what saving, perform and
        /// drawing use, and a side counts only while its Valid flag is set.
        /// </summary>
        public class TextRow
        {
            public TextRow()
            {
            }
            
            public void  Focus()
            {
                fromRed_.Focus();
            }
            
            /// <summary>
            /// Writes the same r, g and b values to each selected side and marks that side valid;
            /// for example, r = 32768 shows as 128. The brushes are disposed so that drawPreview
            /// rebuilds them with the new colour.
            /// </summary>
            public void  takeValues(ushort r, ushort g, ushort b, bool do_from, bool do_to)
            {
                if (do_from)
                {
                    this.fromRed_.setFloatValue(r * (1f / 256f));
                    this.fromRedVal_ = r;

                    this.fromGreen_.setFloatValue(g * (1f / 256f));
                    this.fromGreenVal_ = g;

                    this.fromBlue_.setFloatValue(b * (1f / 256f));
                    this.fromBlueVal_ = b;

                    this.fromValid_ = true;
                    if (this.fromBrush_ != null) this.fromBrush_.Dispose();
                    this.fromBrush_ = null;
                }
                if (do_to)
                {
                    this.toRed_.setFloatValue(r * (1f / 256f));
                    this.toRedVal_ = r;

                    this.toGreen_.setFloatValue(g * (1f / 256f));
                    this.toGreenVal_ = g;

                    this.toBlue_.setFloatValue(b * (1f / 256f));
                    this.toBlueVal_ = b;

                    this.toValid_ = true;
                    if (this.toBrush_ != null) this.toBrush_.Dispose();
                    this.toBrush_ = null;
                }
            }
            
            /// <summary>
            /// Leaves both sides invalid with empty boxes and zero values; the label is not
            /// touched.
            /// </summary>
            public void  clear()
            {
                this.fromValid_ = false;
                this.fromRed_.Text = "";
                this.fromRedVal_ = 0;
                this.fromGreen_.Text = "";
                this.fromGreenVal_ = 0;
                this.fromBlue_.Text = "";
                this.fromBlueVal_ = 0;
                if (this.fromBrush_ != null) this.fromBrush_.Dispose();
                this.fromBrush_ = null;

                this.toValid_ = false;
                this.toRed_.Text = "";
                this.toRedVal_ = 0;
                this.toGreen_.Text = "";
                this.toGreenVal_ = 0;
                this.toBlue_.Text = "";
                this.toBlueVal_ = 0;
                if (this.toBrush_ != null) this.toBrush_.Dispose();
                this.toBrush_ = null;
            }

            // From part
            public Button xButton_;


            /// <summary>
            /// Set only when all three "from" values have been stored.
            /// </summary>
            public bool fromValid_;
            public Button fromButton_;
            public SmartTextBox fromRed_;
            public ushort fromRedVal_;
            public SmartTextBox fromGreen_;
            public ushort fromGreenVal_;
            public SmartTextBox fromBlue_;
            public ushort fromBlueVal_;
            /// <summary>
            /// Swatch area in this panel's client coordinates, set during layout.
            /// </summary>
            public System.Drawing.Rectangle fromPreview_;
            /// <summary>
            /// Cached swatch brush; null means drawPreview builds it again from the stored values.
            /// </summary>
            public System.Drawing.Brush fromBrush_;
            
            // Arrow part
            public Label arrow_;
            
            // To part
            public bool toValid_;
            public Button toButton_;
            public SmartTextBox toRed_;
            public ushort toRedVal_;
            public SmartTextBox toGreen_;
            public ushort toGreenVal_;
            public SmartTextBox toBlue_;
            public ushort toBlueVal_;
            public System.Drawing.Rectangle toPreview_;
            public System.Drawing.Brush toBrush_;
            
            /// <summary>
            /// Free text that is saved after the six numbers and restored when loading.
            /// </summary>
            public TextBox userlabel_;
        }
    }
}
