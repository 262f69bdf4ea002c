/*
 * Shows width, height and percent fields for an image and later scales a layer to the width and
 * height in the boxes. Activating a field updates the others. With Keep Aspect on, a width gives
 * the matching height and percent, and a height gives the matching width and percent. A percent
 * always sets both sides. ok_ tells the caller whether OK closed the form, and perform reads the
 * boxes only when it is called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
    /* Scales the image to a new width and height, or by a percentage */
    class ResizeTool : Form, ImageTransform
    {
        /// <summary>
        /// True only when OK closed the form; it starts false and Cancel sets it back.
        /// </summary>
        public bool ok_;

        /// <summary>
        /// Size of the image when the dialog opened; every aspect and percent calculation refers to
        /// it, not to the last values typed.
        /// </summary>
        private Size size_;
        /// <summary>
        /// The percent last shown, so percenttext_Activate can tell whether the user changed it.
        /// </summary>
        private float percent_;

        private Label widthlabel;
        private Label heightlabel;
        private Label percentlabel;
        private SmartTextBox widthtext;
        private SmartTextBox heighttext;
        private SmartTextBox percenttext;
        private System.Windows.Forms.CheckBox aspectcheck;
        private System.Windows.Forms.Button okbutton;
        private System.Windows.Forms.Button cancelbutton;

        public ResizeTool(ImageViewer v)
        {
            ok_ = false;
            size_ = v.GetImageSize(false);
            SuspendLayout();

            widthlabel = NewLabel("Width:");
            heightlabel = NewLabel("Height:");
            percentlabel = NewLabel("Percent:");
            widthtext = NewText(SmartTextType.Positive, "widthtext", new EventHandler(widthtext_Activate));
            widthtext.setIntValue(size_.Width);
            heighttext = NewText(SmartTextType.Positive, "heighttext", new EventHandler(heighttext_Activate));
            heighttext.setIntValue(size_.Height);
            percenttext = NewText(SmartTextType.Percent, "percenttext", new EventHandler(percenttext_Activate));
            percenttext.setFloatValue(percent_ = 100);

            aspectcheck = new System.Windows.Forms.CheckBox();
            aspectcheck.AutoSize = true;
            aspectcheck.Checked = true;
            aspectcheck.Name = "aspectcheck";
            aspectcheck.Text = "Keep Aspect";
            aspectcheck.Font = MyStyle.ListFont;
            aspectcheck.BackColor = SystemColors.Info;

            okbutton = new System.Windows.Forms.Button();
            okbutton.Font = MyStyle.BigButtonFont;
            okbutton.Name = "okbutton";
            okbutton.Text = "OK";
            okbutton.BackColor = SystemColors.HotTrack;
            okbutton.ForeColor = SystemColors.HighlightText;
            okbutton.Click += new System.EventHandler(okbutton_Click);

            cancelbutton = new System.Windows.Forms.Button();
            cancelbutton.Font = MyStyle.BigButtonFont;
            cancelbutton.Name = "cancelbutton";
            cancelbutton.Text = "Cancel";
            cancelbutton.BackColor = SystemColors.HotTrack;
            cancelbutton.ForeColor = SystemColors.HighlightText;
            cancelbutton.Click += new System.EventHandler(cancelbutton_Click);

            AutoScaleMode = AutoScaleMode.None;
            Controls.AddRange(new Control[] { widthlabel, widthtext, heightlabel, heighttext, percentlabel, percenttext,
                                              aspectcheck, okbutton, cancelbutton });
            Name = "ResizeTool";
            Text = "Resize/Scale Image";
            Icon = Turds.instance_.appicon_ico;
            SizeGripStyle = SizeGripStyle.Hide;

            // labels left of their fields, one row each
            int y = 8;
            // Each row places a label beside its field. The label takes its field's height so its
            // middle-left text lines up, and y moves below the field with an 8-pixel gap.
            foreach (Control[] row in new Control[][] { new Control[] { widthlabel, widthtext },
                     new Control[] { heightlabel, heighttext }, new Control[] { percentlabel, percenttext } })
            {
                row[0].Location = new Point(8, y);
                row[0].Size = new Size(100, row[1].Height);
                row[1].Location = new Point(row[0].Right + 8, y);
                row[1].Width = 100;
                y = row[1].Bottom + 8;
            }
            aspectcheck.Location = new Point(widthtext.Left, y);
            okbutton.Size = MyStyle.BigButtonSize;
            okbutton.Location = new Point(8, aspectcheck.Bottom + 8);
            cancelbutton.Size = MyStyle.BigButtonSize;
            // Cancel starts right of the fields or right of OK, whichever is further, so the
            // buttons never overlap.
            cancelbutton.Location = new Point(Math.Max(widthtext.Right, okbutton.Right + 8), okbutton.Top);
            ClientSize = new Size(cancelbutton.Right + 8, cancelbutton.Bottom + 8);
            // Equal minimum and maximum sizes keep the dialog at its laid-out size.
            MinimumSize = Size;
            MaximumSize = Size;
            ResumeLayout(false);
            PerformLayout();
        }

        Label NewLabel(string text)
        {
            Label l = new Label();
            l.Font = MyStyle.LabelFont;
            l.Text = text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }

        SmartTextBox NewText(SmartTextType type, string name, EventHandler activate)
        {
            SmartTextBox t = new SmartTextBox(type);
            t.Font = MyStyle.TextFont;
            t.Name = name;
            t.Activate += activate;
            return t;
        }

        public unsafe RawLayer* perform(RawLayer* l)
        {
            // Zero or negative sizes are raised to 1 before scaling, so the result is at least one
            // pixel each way.
            return LimitSize.Scale(l, Math.Max(1, widthtext.getIntValue()), Math.Max(1, heighttext.getIntValue()));
        }

        void widthtext_Activate(object sender, EventArgs e)
        {
            if (aspectcheck.Checked && size_.Width > 0)
            {
                // For a 4000 x 3000 image, a width of 1000 gives height round(1000 * 3000 / 4000)
                // = 750 and percent 25. The size_ guard avoids dividing by zero, and with Keep
                // Aspect off only the width changes.
                heighttext.setIntValue((int)Math.Round((double)widthtext.getIntValue() * size_.Height / size_.Width));
                percenttext.setFloatValue(percent_ = 100F * widthtext.getIntValue() / size_.Width);
            }
        }

        void heighttext_Activate(object sender, EventArgs e)
        {
            if (aspectcheck.Checked && size_.Height > 0)
            {
                widthtext.setIntValue((int)Math.Round((double)heighttext.getIntValue() * size_.Width / size_.Height));
                percenttext.setFloatValue(percent_ = 100F * heighttext.getIntValue() / size_.Height);
            }
        }

        void percenttext_Activate(object sender, EventArgs e)
        {
            // Activating an unchanged percent does nothing, so a hand-typed width and height are
            // not overwritten by the old percent still showing.
            if (percenttext.getFloatValue() == percent_)
                return;
            percent_ = percenttext.getFloatValue();
            float scale = percent_ / 100;
            // Percent ignores Keep Aspect and scales both sides from the original size: 50 on 4000
            // x 3000 gives 2000 x 1500.
            widthtext.setIntValue((int)Math.Round(size_.Width * scale));
            heighttext.setIntValue((int)Math.Round(size_.Height * scale));
        }

        void okbutton_Click(object sender, EventArgs e)
        {
            ok_ = true;
            Close();
        }

        void cancelbutton_Click(object sender, EventArgs e)
        {
            ok_ = false;
            Close();
        }
    }
}
