/*
 * A dialog that shows each entry of a layer's property list as a label and a text box.
 * InitializeComponent builds the rows using ValueText and keeps each shown text in before_. On OK,
 * the changed text of editable boxes is written back through Module1. Only string properties can
 * be edited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace light
{
    // Lists an image's EXIF properties (Tools > Image Properties); the text
    // ones can be changed, and modified_ tells that one was.
    class ImagePropForm : Form
    {
        /// <summary>
        /// True only when OK wrote at least one property.
        /// </summary>
        public bool modified_;

        /// <summary>
        /// Tags not in this table are shown as "Tag n".
        /// </summary>
        private static Dictionary<uint, string> names_ = new Dictionary<uint, string> {
            { 269, "Document Name" }, { 270, "Description" }, { 271, "Camera Make" },
            { 272, "Camera Model" }, { 274, "Orientation" }, { 282, "X Resolution" },
            { 283, "Y Resolution" }, { 296, "Resolution Unit" }, { 305, "Software" },
            { 306, "Date Time" }, { 315, "Artist" }, { 33432, "Copyright" },
            { 33434, "Exposure Time" }, { 33437, "F Number" }, { 34855, "ISO Speed" },
            { 36867, "Date Taken" }, { 36868, "Date Digitized" }, { 37386, "Focal Length" },
            { 37510, "User Comment" } };

        unsafe private RawLayerProperties* props_;
        private SmartTextBox[] texts_;
        private string[] before_;

        private Panel listpanel;
        private Button okbutton;
        private Button cancelbutton;

        public unsafe ImagePropForm(RawLayer* layer)
        {
            modified_ = false;
            // props_ points inside the layer, so the layer must stay alive while the form exists.
            props_ = &layer->props_;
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

        // The property's value as text: strings, numbers and rationals; others by size.
        unsafe string ValueText(uint i)
        {
            RawLayerProperty* p = props_->list_ + i;
            if (Module1.PropertyIsString(props_, i))
                return Marshal.PtrToStringAnsi((IntPtr)Module1.PropertyGetString(props_, i));
            if (Module1.PropertyIsShort(props_, i))
                return Module1.PropertyGetShort(props_, i).ToString();
            if (Module1.PropertyIsRational(props_, i))
            {
                uint numerator, denominator;
                Module1.PropertyGetRational(props_, i, &numerator, &denominator);
                // Type 10 casts both parts to int so negative values show their sign; other
                // rationals show unsigned.
                return p->type_ == 10 ? (int)numerator + "/" + (int)denominator : numerator + "/" + denominator;
            }
            if (Module1.PropertyIsFloat(props_, i))
                return Module1.PropertyGetFloat(props_, i).ToString();
            // Type 4 shows value1_; any property not matched above shows only its length in bytes.
            if (p->type_ == 4)
                return p->value1_.ToString();
            return "(" + p->length_ + " bytes)";
        }

        /// <summary>
        /// Builds one row per property, read-only and grey unless the property is a string. The
        /// panel's height is capped at 400 with scrolling, and an empty list shows a note instead.
        /// </summary>
        unsafe void InitializeComponent()
        {
            int count = props_->count_;
            texts_ = new SmartTextBox[count];
            before_ = new string[count];
            listpanel = new Panel();
            okbutton = new Button();
            cancelbutton = new Button();
            SuspendLayout();
            listpanel.SuspendLayout();

            int m = MyStyle.DialogMargin;
            int y = 0;
            for (uint i = 0; i < count; i++)
            {
                uint tag = props_->list_[i].tag_;
                string name;
                if (!names_.TryGetValue(tag, out name))
                    name = "Tag " + tag;
                Label label = new Label();
                label.Font = MyStyle.LabelFont;
                label.Text = name;
                label.TextAlign = ContentAlignment.MiddleLeft;
                SmartTextBox text = new SmartTextBox(SmartTextType.Any);
                text.Font = MyStyle.TextFont;
                text.Name = "prop" + i;
                text.Text = before_[i] = ValueText(i);
                text.ReadOnly = !Module1.PropertyIsString(props_, i);
                if (text.ReadOnly)
                    text.BackColor = SystemColors.Control;
                label.SetBounds(0, y, 150, text.Height);
                text.SetBounds(label.Right + m, y, 300, text.Height);
                y = text.Bottom + MyStyle.SmallMargin;
                texts_[i] = text;
                listpanel.Controls.Add(label);
                listpanel.Controls.Add(text);
            }
            if (count == 0)
            {
                Label none = new Label();
                none.Font = MyStyle.LabelFont;
                none.Text = "The image has no properties.";
                none.SetBounds(0, 0, 300, 24);
                listpanel.Controls.Add(none);
                y = none.Bottom;
            }
            listpanel.AutoScroll = true;
            listpanel.Name = "listpanel";
            listpanel.SetBounds(m, m, 150 + m + 300 + 24, Math.Min(y, 400));

            okbutton.Font = MyStyle.BigButtonFont;
            okbutton.Name = "okbutton";
            okbutton.Text = "OK";
            okbutton.BackColor = SystemColors.HotTrack;
            okbutton.ForeColor = SystemColors.HighlightText;
            okbutton.Click += new EventHandler(okbutton_Click);
            okbutton.Size = MyStyle.BigButtonSize;
            okbutton.Location = new Point(m, listpanel.Bottom + m);

            cancelbutton.Font = MyStyle.BigButtonFont;
            cancelbutton.Name = "cancelbutton";
            cancelbutton.Text = "Cancel";
            cancelbutton.BackColor = SystemColors.HotTrack;
            cancelbutton.ForeColor = SystemColors.HighlightText;
            cancelbutton.Click += new EventHandler(cancelbutton_Click);
            cancelbutton.Size = MyStyle.BigButtonSize;
            cancelbutton.Location = new Point(listpanel.Right - cancelbutton.Width, okbutton.Top);

            AutoScaleMode = AutoScaleMode.None;
            Controls.Add(listpanel);
            Controls.Add(okbutton);
            Controls.Add(cancelbutton);
            CancelButton = cancelbutton;
            Name = "ImagePropForm";
            Text = "Image Properties";
            Icon = Turds.instance_.appicon_ico;
            SizeGripStyle = SizeGripStyle.Hide;
            ClientSize = new Size(listpanel.Right + m, okbutton.Bottom + m);
            listpanel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        unsafe void okbutton_Click(object sender, EventArgs e)
        {
            for (uint i = 0; i < texts_.Length; i++)
            {
                // Only editable boxes whose text differs from what was shown are written. ASCII
                // encoding turns any non-ASCII character into '?'.
                if (!texts_[i].ReadOnly && texts_[i].Text != before_[i])
                {
                    byte[] text = Encoding.ASCII.GetBytes(texts_[i].Text);
                    fixed (byte* p = text)
                        Module1.PropertySetString(props_, i, (sbyte*)p, (uint)text.Length);
                    modified_ = true;
                }
            }
            Close();
        }

        /// <summary>
        /// Cancel, which Escape also triggers through CancelButton, closes without writing
        /// anything.
        /// </summary>
        void cancelbutton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
