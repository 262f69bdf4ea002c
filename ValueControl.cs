/*
 * A labelled numeric field pairing a horizontal scrollbar with a text box. The text box holds the
 * value; the scrollbar stores it as an integer position equal to value divided by resolution,
 * optionally through a square-root curve that spreads out the low end of the range. Dragging
 * writes the text box, typing clamps and moves the scrollbar, and ValueChanged is the scrollbar's
 * own event, so listeners hear of a change only when the thumb position moves.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.Windows.Forms;

namespace light
{
	/// <summary>
	/// Summary description for ValueControl.
	/// </summary>
	public class ValueControl : System.Windows.Forms.UserControl
	{
		public ValueControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			percent_ = false;
			accelerate_ = false;
			resolution_ = 1.0f;
			// With the default scrollbar range and resolution 1 this puts the thumb at position 0.
			fixScroll( 0 );
		}

		override public System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
		{
			System.Drawing.Size textSize = valuetext.GetPreferredSize( Size.Empty );

			// A caller passing height 0 gets the text box's preferred height plus 4, and any width
			// under 250 is raised to 250.
			if ( proposedSize.Width < 250 )
				proposedSize.Width = 250;
			int minHeight = textSize.Height + 4;
			if ( proposedSize.Height < minHeight )
				proposedSize.Height = textSize.Height + 4;

			return proposedSize;
		}

		virtual public System.Drawing.Size GetMinimumSize(System.Drawing.Size proposedSize)
		{
			int minHeight = this.Font.Height + 8;

			if ( proposedSize.Width < 200 )
				proposedSize.Width = 200;
			if ( proposedSize.Height < minHeight )
				proposedSize.Height = minHeight;

			return proposedSize;
		}

		public override System.Drawing.Size MinimumSize {
			get {
				return GetMinimumSize( Size.Empty );
			}
		}

        #region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>

        private void Cleanup()
        {
        }

        protected void InitializeComponent()
		{
			this.namelabel            = new System.Windows.Forms.Label();
			this.hScrollBar1          = new System.Windows.Forms.HScrollBar();
			this.valuetext            = new light.SmartTextBox(SmartTextType.SingleFloat);
			this.SuspendLayout();
			// 
			// namelabel
			// 
			this.namelabel.Dock = System.Windows.Forms.DockStyle.Left;
			this.namelabel.Location = new System.Drawing.Point(0, 0);
			this.namelabel.Name = "namelabel";
			this.namelabel.Size = new System.Drawing.Size(100, 20);
			this.namelabel.TabIndex = 2;
			this.namelabel.Text = "Name:";
			this.namelabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.namelabel.BackColor = SystemColors.Info;
			// 
			// hScrollBar1
			// 
			this.hScrollBar1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.hScrollBar1.LargeChange = 1;
			this.hScrollBar1.Location = new System.Drawing.Point(100, 0);
			this.hScrollBar1.Name = "hScrollBar1";
			this.hScrollBar1.Size = new System.Drawing.Size(140, 20);
			this.hScrollBar1.TabIndex = 0;
			this.hScrollBar1.TabStop = true;
			this.hScrollBar1.Scroll     += new System.Windows.Forms.ScrollEventHandler(this.hScrollBar1_Scroll);
			// 
			// valuetext
			// 
			this.valuetext.Dock = System.Windows.Forms.DockStyle.Right;
			this.valuetext.Location = new System.Drawing.Point(240, 0);
			this.valuetext.Name = "valuetext";
			this.valuetext.Text = "0";
			this.valuetext.Size = new System.Drawing.Size(60, 20);
			this.valuetext.TabIndex = 1;
			this.valuetext.TabStop = true;
            this.valuetext.Precision = 4;
			this.valuetext.Activate     += new System.EventHandler(this.valuetext_Activate);
			// 
			// ValueControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.Controls.Add(this.hScrollBar1);
			this.Controls.Add(this.valuetext);
			this.Controls.Add(this.namelabel);
			this.Name = "ValueControl";
			this.Size = new System.Drawing.Size(300, 20);
			this.Font = MyStyle.BaseFont;
			this.ResumeLayout(false);
		}
		#endregion

        protected void fixScroll( float v ) {
			int pos;
			// This square root inverts the squaring in hScrollBar1_Scroll; with minimum 0.1,
			// maximum 15 and resolution 0.05, value 1 maps to 3.76 and position 75, which scrolls
			// back to about 0.994.
			if ( accelerate_ ) {
				float min = this.Minimum;
				float max = this.Maximum;
				float range = max - min;
				float t   = (v - min) / range;
				t = (float) Math.Sqrt( t );
				v = range * t + min;
			}
			// Adding 0.5 before Floor rounds to the nearest position.
			float pos_f = v / resolution_ + 0.5f;
			pos = (int) Math.Floor( pos_f );
			if ( pos < hScrollBar1.Minimum ) pos = hScrollBar1.Minimum;
			if ( pos > hScrollBar1.Maximum ) pos = hScrollBar1.Maximum;
			hScrollBar1.Value = pos;
		}

		protected void fixScroll() {
			fixScroll( Value );
		}

		protected void hScrollBar1_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
		{
			float v = hScrollBar1.Value * resolution_;
			if ( accelerate_ ) {
				float min = this.Minimum;
				float max = this.Maximum;
				float range = max - min;
				float t   = (v - min) / range;
				t = t * t;
				v = range * t + min;
			}
			// Only the text box is written, leaving the thumb where it was dragged.
			valuetext.setFloatValue( v );
		}

		protected void valuetext_Activate(object sender, System.EventArgs e)
		{
			float v = Value;
            float min = Minimum;
			// Typed values are clamped, so 20 with maximum 15 becomes 15, and assigning through
			// Value moves the scrollbar.
			if ( v < min ) v = min;
			 float max = Maximum;
			if ( v > max ) v = max;
			Value = v;
		}

        public override string Text
        {
            get { return namelabel.Text; }
            set { namelabel.Text = value; }
        }

        override public System.Drawing.Font Font {
			set { 
                base.Font = value;
				 namelabel.Font = new System.Drawing.Font( value.FontFamily, value.SizeInPoints - 1, FontStyle.Regular, GraphicsUnit.Point );
				 valuetext.Font = value; 
			}
		}

        public bool Percent {
			get { return percent_; }
			set {
				if ( value != percent_ ) {
                    // Reading the value before the flag flips and writing it back after keeps the
                    // same number across the switch.
                    float val = Value;
                    percent_ = value;
                    Value = val;
					if ( value )
						valuetext.Type = SmartTextType.Percent;
					else
						valuetext.Type = SmartTextType.SingleFloat;
				}
			}
		}

		public bool Accelerate {
			get { return accelerate_; }
			set {
				if ( value != accelerate_ ) {
					accelerate_ = value;
					fixScroll();
				}
			}
		}

		public float Minimum {
			get {
				return hScrollBar1.Minimum * resolution_;
			}
			set {
				float scaled = value / resolution_;
				// Floor here and Ceiling in Maximum widen the range to cover bounds that are not
				// multiples of the resolution: Maximum 15 at resolution 0.07 becomes position 215,
				// or 15.05.
				float v = (float) Math.Floor( scaled );
				hScrollBar1.Minimum = (int) v;
				fixScroll();
			}
		}

		public float Maximum {
			get {
				return hScrollBar1.Maximum * resolution_;
			}
			set {
				float scaled = value / resolution_;
				float v = (float) Math.Ceiling( scaled );
				hScrollBar1.Maximum = (int) v;
				fixScroll();
			}
		}

		public float Value {
			get {
				return valuetext.getFloatValue();
			}
			set {
				valuetext.setFloatValue( value );
				fixScroll( value );
			}
		}

		public float Resolution {
			get { return resolution_; }
			set {
				if ( value != resolution_ ) {
					// Bounds are kept in value units and converted at the new resolution, so the
					// range survives the change.
					float oldMin = hScrollBar1.Minimum * resolution_;
					float oldMax = hScrollBar1.Maximum * resolution_;
					resolution_ = value;
					float scaled = oldMin / value;
					float v = (float) Math.Floor( scaled );
					hScrollBar1.Minimum = (int) v;
					scaled = oldMax / resolution_;
					v = (float) Math.Ceiling( scaled );
					hScrollBar1.Maximum = (int) v;
					fixScroll();
				}
			}
		}

		public event System.EventHandler ValueChanged {
			add { hScrollBar1.ValueChanged += value; }
			remove { hScrollBar1.ValueChanged -= value; }
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose( [MarshalAs(UnmanagedType.U1)] bool disposing )
		{
			if ( disposing ) {
				try {
				} finally {
					base.Dispose( true ); 
				}
			} else {
				base.Dispose( false );
			}
		}
		protected Label namelabel;
		protected HScrollBar hScrollBar1;
		protected SmartTextBox valuetext;
		protected bool percent_;
		protected bool accelerate_;
		protected float resolution_;
		protected string format_;
	}
}
