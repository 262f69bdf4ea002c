/*
 * A dialog for the size and fill colour of a new image, starting at 640x480 and white.
 * SelectedSize and SelectedColor change only on a valid OK, so the caller reads them after the
 * dialog closes, and only when ok_ is true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
    // Asks for the size and colour of a new image (File > New Image...).
    class NewImageTool : Form
    {
        public bool ok_;
        public Size SelectedSize;
        public Color SelectedColor;

        private Label widthlabel;
        private Label heightlabel;
        private SmartTextBox widthtext;
        private SmartTextBox heighttext;
        private ColorControl colorcontrol;
        private Button okbutton;
        private Button cancelbutton;

        public NewImageTool()
        {
            ok_ = false;
            SelectedSize = new Size(640, 480);
            SelectedColor = Color.White;
            try
            {
                InitializeComponent();
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        void InitializeComponent()
        {
            widthlabel = new Label();
            heightlabel = new Label();
            widthtext = new SmartTextBox(SmartTextType.Positive);
            heighttext = new SmartTextBox(SmartTextType.Positive);
            colorcontrol = new ColorControl();
            okbutton = new Button();
            cancelbutton = new Button();
            SuspendLayout();

            widthlabel.Font = MyStyle.LabelFont;
            widthlabel.Name = "widthlabel";
            widthlabel.Text = "Width:";
            widthlabel.TextAlign = ContentAlignment.MiddleLeft;
            heightlabel.Font = MyStyle.LabelFont;
            heightlabel.Name = "heightlabel";
            heightlabel.Text = "Height:";
            heightlabel.TextAlign = ContentAlignment.MiddleLeft;

            widthtext.Font = MyStyle.TextFont;
            widthtext.Name = "widthtext";
            widthtext.TabIndex = 0;
            widthtext.Text = SelectedSize.Width.ToString();
            heighttext.Font = MyStyle.TextFont;
            heighttext.Name = "heighttext";
            heighttext.TabIndex = 1;
            heighttext.Text = SelectedSize.Height.ToString();

            colorcontrol.Name = "colorcontrol";
            colorcontrol.TabIndex = 2;
            colorcontrol.Text = "Color";
            colorcontrol.SelectedColor = SelectedColor;

            okbutton.Font = MyStyle.BigButtonFont;
            okbutton.Name = "okbutton";
            okbutton.TabIndex = 3;
            okbutton.Text = "OK";
            okbutton.BackColor = SystemColors.HotTrack;
            okbutton.ForeColor = SystemColors.HighlightText;
            okbutton.Click += new EventHandler(okbutton_Click);

            cancelbutton.Font = MyStyle.BigButtonFont;
            cancelbutton.Name = "cancelbutton";
            cancelbutton.TabIndex = 4;
            cancelbutton.Text = "Cancel";
            cancelbutton.BackColor = SystemColors.HotTrack;
            cancelbutton.ForeColor = SystemColors.HighlightText;
            cancelbutton.Click += new EventHandler(cancelbutton_Click);

            int m = MyStyle.DialogMargin;
            widthlabel.SetBounds(m, m, 80, widthtext.Height);
            widthtext.SetBounds(widthlabel.Right + m, m, 100, widthtext.Height);
            heightlabel.SetBounds(m, widthtext.Bottom + m, 80, heighttext.Height);
            heighttext.SetBounds(heightlabel.Right + m, widthtext.Bottom + m, 100, heighttext.Height);
            colorcontrol.Location = new Point(m, heighttext.Bottom + m);
            colorcontrol.Width = Math.Max(colorcontrol.Width, heighttext.Right - m);
            okbutton.Location = new Point(m, colorcontrol.Bottom + m);
            okbutton.Size = MyStyle.BigButtonSize;
            cancelbutton.Location = new Point(okbutton.Right + m, okbutton.Top);
            cancelbutton.Size = MyStyle.BigButtonSize;

            AutoScaleMode = AutoScaleMode.None;
            Controls.Add(widthlabel);
            Controls.Add(widthtext);
            Controls.Add(heightlabel);
            Controls.Add(heighttext);
            Controls.Add(colorcontrol);
            Controls.Add(okbutton);
            Controls.Add(cancelbutton);
            AcceptButton = okbutton;
            CancelButton = cancelbutton;
            Name = "NewImageTool";
            Text = "New Image";
            Icon = Turds.instance_.appicon_ico;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            SizeGripStyle = SizeGripStyle.Hide;
            ClientSize = new Size(Math.Max(colorcontrol.Right, cancelbutton.Right) + m, okbutton.Bottom + m);
            ResumeLayout(false);
            PerformLayout();
        }

        void okbutton_Click(object sender, EventArgs e)
        {
            int w = widthtext.getIntValue();
            int h = heighttext.getIntValue();
            // A width or height below 1 shows a message and keeps the dialog open. The fields and
            // ok_ are set only after both pass.
            if (w < 1 || h < 1)
            {
                MessageBox.Show("Width and height must be positive numbers", "New Image",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Exclamation,
                                MessageBoxDefaultButton.Button1);
                return;
            }
            SelectedSize = new Size(w, h);
            SelectedColor = colorcontrol.SelectedColor;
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
