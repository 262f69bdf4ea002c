/*
 * A flood-fill mouse tool. A left click on the layer seeds a fill that spreads over the pixels
 * that look like the clicked one under the chosen keys. It paints them with the normal colour, or
 * with the Shift colour when Shift is held, at the set pressure. Fill works in two passes: a
 * stack-driven flood marks a byte mask per pixel, then a second sweep paints from that mask. The
 * panel's settings are restored from FillToolState and MouseToolState when it is built, and
 * written back when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
	class FillTool : MouseTool
	{
		protected ValueControl tolerancescroll;
		protected ValueControl aperturescroll;
		protected ValueControl bleedscroll;
		protected ValueControl pressurescroll;
		protected CheckGroup keygroup;
		protected ColorControl normalcolor;
		protected ColorControl shiftcolor;

		public FillTool(Control parent, string name) : base(parent, name)
		{
			// constructed becomes true only after InitializeComponent returns. If that call
			// throws, the finally block disposes the half-built control before the exception
			// leaves the constructor.
			bool constructed = false;
			try
			{
				InitializeComponent();
				constructed = true;
			}
			finally
			{
				if (!constructed) base.Dispose(true);
			}
		}

		public override string GetFormTitle()
		{
			return "Fill Tool";
		}

		public override Cursor GetCursor()
		{
			return Turds.instance_.Fill_cur;
		}

		public unsafe override bool NeedUndo(RawLayer* image)
		{
			return true;
		}

		public unsafe override int StartDraw(PointF where, MouseButtons button, RawLayer* image, ImageViewer viewer)
		{
			// The point is floored to a pixel. Any button but the left one, or a point off the
			// layer, does nothing and returns 0.
			int x = (int) Math.Floor(where.X), y = (int) Math.Floor(where.Y);
			if (button != MouseButtons.Left || x < 0 || y < 0 || x >= image->width_ || y >= image->height_)
				return 0;
			PixelDrawer drawer;
			Module1.PixelDrawerInit(&drawer, (ModifierKeys & Keys.Shift) != 0 ? shiftcolor.SelectedColor : normalcolor.SelectedColor);
			// Pressure runs from 1 to 100 percent and is scaled to 16 bits: 100 gives 65535.5,
			// truncated to 65535.
			Fill(image, x, y, keygroup.SelectedIndexes, tolerancescroll.Value, (int) aperturescroll.Value,
			     bleedscroll.Value, &drawer, (uint) (pressurescroll.Value * 655.35f + 0.5f));
			return 6;
		}

		// The key values of a pixel that decide whether it is like the one clicked (-1: transparent).
		static unsafe int Key(int key, RawLayerPixel* p)
		{
			switch (key)
			{
			case 1: return Module1.PixelRedness(p);
			case 2: return Module1.PixelGreenness(p);
			case 3: return Module1.PixelBlueness(p);
			case 4: return Module1.PixelAlpha(p);
			case 5: return Module1.PixelSaturation(p);
			default: return Module1.PixelBrightness(p);
			}
		}

		// Queues a pixel, once as long as it waits to be tried for the fill (mask 255).
		static unsafe void Push(PointStack* stack, byte* mask, int x, int y, int bled)
		{
			if (x < 0 || y < 0 || x >= stack->width || y >= stack->height)
				return;
			// A filled pixel (mask 1) is never queued again. The 255 mark only stops duplicate
			// plain entries; bleed entries (bled above 0) are pushed even if the pixel already
			// waits, and Fill settles them by depth.
			byte* m = mask + y * stack->width + x;
			if (*m == 1 || (bled == 0 && *m == 255))
				return;
			if (bled == 0)
				*m = 255;
			Module1.PointStackPush(stack, x, y, bled);
		}

		// Floods out from (x, y) over the pixels whose keys are within the tolerance (a fraction of
		// their range) of the clicked one's, through openings at least the aperture wide, paints them
		// and lets the paint bleed past the edge, fading over the bleed's width in pixels.
		internal static unsafe void Fill(RawLayer* image, int x, int y, int[] keys, float tolerance, int aperture,
		                                 float bleed, PixelDrawer* drawer, uint pressure)
		{
			int w = image->width_, h = image->height_;
			RawLayerPixel* pix = image->target_;
			// With no key checked, key 0 is used alone, which Key treats as brightness.
			if (keys.Length == 0)
				keys = new int[] {0};
			int[] seed = new int[keys.Length];
			for (int j = 0; j < keys.Length; j++)
				seed[j] = Key(keys[j], pix + y * w + x);
			// Aperture 1 gives reach 0, the pixel alone. Aperture 5 gives reach 2, a 5x5 square.
			int reach = aperture / 2;

			byte* mask = (byte*) Module1.malloc((uint) (w * h));	// 0 not reached, 1 filled, d+1 bled d pixels, 255 queued
			for (int i = 0; i < w * h; i++)
				mask[i] = 0;
			PointStack stack = new PointStack();
			stack.width = w;
			stack.height = h;
			Module1.PointStackPush(&stack, x, y, 0);
			while (stack.pindex > 0)
			{
				// Each stack entry is three ints (x, y, bled), 12 bytes; the top entry is popped.
				int* point = (int*) ((byte*) stack.pbase + --stack.pindex * 12);
				int px = point[0], py = point[1], bled = point[2];
				byte* m = mask + py * w + px;
				if (*m == 1)
					continue;

				// A pixel reached by bleeding is never filled. A pixel reached by the flood is
				// filled only if every pixel of its square within reach matches every key.
				bool like = bled == 0;
				for (int ny = Math.Max(0, py - reach); like && ny <= Math.Min(h - 1, py + reach); ny++)
					for (int nx = Math.Max(0, px - reach); like && nx <= Math.Min(w - 1, px + reach); nx++)
						for (int j = 0; like && j < keys.Length; j++)
						{
							int val = Key(keys[j], pix + ny * w + nx);
							// Key 0 is measured against a range of 3*65535, the others against
							// 65535. With tolerance 0.1, a red value passes within 6553.5 of the
							// seed's. If either value is negative, the two must be equal.
							float range = keys[j] == 0 ? 3 * 65535f : 65535f;
							like = (val < 0 || seed[j] < 0) ? val == seed[j] : Math.Abs(val - seed[j]) <= tolerance * range;
						}
				int next;
				if (like)
				{
					*m = 1;
					next = 0;
				}
				else
				{
					next = bled + 1;
					// A bleed step stops once its depth reaches the bleed width: bleed 3.5 lets
					// depths 1, 2 and 3 through. It also stops when the pixel already holds an
					// equal or shallower depth. A queued mark of 255 is overwritten.
					if (next >= bleed || (*m != 0 && *m <= next + 1))
						continue;
					*m = (byte) (next + 1);
				}
				Push(&stack, mask, px + 1, py, next);
				Push(&stack, mask, px - 1, py, next);
				Push(&stack, mask, px, py + 1, next);
				Push(&stack, mask, px, py - 1, next);
			}
			Module1.PointStackRelease(&stack);

			// paint what was filled, widened by the aperture, and the bleed
			for (int py = 0; py < h; py++)
				for (int px = 0; px < w; px++)
				{
					byte m = mask[py * w + px];
					// With bleed 4, mask 3 (bled 2) gives weight 0.5. A pixel left at 255, whose
					// first bleed step stopped at once, gets a negative weight for any bleed under
					// 254. Any pixel within reach of a filled one is raised to full weight.
					float weight = m > 1 ? 1 - (m - 1) / bleed : m;
					for (int ny = Math.Max(0, py - reach); weight < 1 && ny <= Math.Min(h - 1, py + reach); ny++)
						for (int nx = Math.Max(0, px - reach); nx <= Math.Min(w - 1, px + reach); nx++)
							if (mask[ny * w + nx] == 1)
								weight = 1;
					if (weight > 0)
						Module1.PixelDrawerDraw(drawer, pix + py * w + px, (uint) (pressure * weight));
				}
			Module1.free(mask);
		}

		protected void InitializeComponent()
		{
			this.keygroup = new CheckGroup();
			this.tolerancescroll = new ValueControl();
			this.aperturescroll = new ValueControl();
			this.bleedscroll = new ValueControl();
			this.pressurescroll = new ValueControl();
			this.normalcolor = new ColorControl();
			this.shiftcolor = new ColorControl();
			this.SuspendLayout();
			this.keygroup.SuspendLayout();

			this.keygroup.Name = "keygroup";
			this.keygroup.TabIndex = 0;
			this.keygroup.TabStop = true;
			this.keygroup.Text = "Key";
			this.keygroup.RowCount = 1;
			this.keygroup.Choices = new string[] {"Brightness", "Red", "Green", "Blue", "Alpha", "Saturation"};

			this.tolerancescroll.Resolution = 0.01f;
			this.tolerancescroll.Minimum = 0f;
			this.tolerancescroll.Maximum = 1f;
			this.tolerancescroll.Name = "tolerancescroll";
			this.tolerancescroll.Text = "Tolerance:";
			this.tolerancescroll.TabIndex = 1;
			this.tolerancescroll.Accelerate = true;

			this.aperturescroll.Resolution = 1f;
			this.aperturescroll.Minimum = 1f;
			this.aperturescroll.Maximum = 20f;
			this.aperturescroll.Name = "aperturescroll";
			this.aperturescroll.Text = "Aperture:";
			this.aperturescroll.TabIndex = 2;

			this.bleedscroll.Resolution = 0.1f;
			this.bleedscroll.Minimum = 1f;
			this.bleedscroll.Maximum = 20f;
			this.bleedscroll.Name = "bleedscroll";
			this.bleedscroll.Text = "Bleed:";
			this.bleedscroll.TabIndex = 3;

			this.normalcolor.Text = "Normal Color";
			this.normalcolor.TabIndex = 4;
			this.shiftcolor.Text = "Shift Color";
			this.shiftcolor.TabIndex = 5;

			this.pressurescroll.Resolution = 1f;
			this.pressurescroll.Minimum = 1f;
			this.pressurescroll.Maximum = 100f;
			this.pressurescroll.Name = "pressurescroll";
			this.pressurescroll.Text = "Pressure:";
			this.pressurescroll.TabIndex = 6;
			this.pressurescroll.Accelerate = true;
			this.pressurescroll.Percent = true;

			/* restore the remembered state */
			this.keygroup.SelectedIndexes = FillToolState.keygroupindex_;
			this.tolerancescroll.Value = FillToolState.tolerancescrollvalue_;
			this.aperturescroll.Value = FillToolState.aperturescrollvalue_;
			this.bleedscroll.Value = FillToolState.bleedscrollvalue_;
			this.pressurescroll.Value = MouseToolState.pressurescrollvalue_;
			this.normalcolor.SelectedColor = MouseToolState.normalcolorcolor_;
			this.shiftcolor.SelectedColor = MouseToolState.shiftcolorcolor_;
			this.Closed += new FocusableControl.ClosedEventHandler(this.FillTool_Closed);

			this.BackColor = SystemColors.Control;
			this.Controls.Add(this.keygroup);
			this.Controls.Add(this.tolerancescroll);
			this.Controls.Add(this.aperturescroll);
			this.Controls.Add(this.bleedscroll);
			this.Controls.Add(this.normalcolor);
			this.Controls.Add(this.shiftcolor);
			this.Controls.Add(this.pressurescroll);
			this.Name = "FillTool";

			/* layout */
			this.keygroup.Location = new Point(8, 8);
			this.keygroup.Size = this.keygroup.GetPreferredSize(new Size(600, 50));
			this.keygroup.ResumeLayout(true);
			this.tolerancescroll.Location = new Point(8, this.keygroup.Bottom + 8);
			this.tolerancescroll.Size = this.tolerancescroll.GetPreferredSize(new Size(600, 0));
			this.aperturescroll.Location = new Point(8, this.tolerancescroll.Bottom + 8);
			this.aperturescroll.Size = this.aperturescroll.GetPreferredSize(new Size(600, 0));
			this.bleedscroll.Location = new Point(8, this.aperturescroll.Bottom + 8);
			this.bleedscroll.Size = this.bleedscroll.GetPreferredSize(new Size(600, 0));
			this.normalcolor.Location = new Point(8, this.bleedscroll.Bottom + 8);
			this.normalcolor.Size = this.normalcolor.GetPreferredSize(Size.Empty);
			this.shiftcolor.Location = new Point(this.normalcolor.Right + 8, this.normalcolor.Top);
			this.shiftcolor.Size = this.shiftcolor.GetPreferredSize(Size.Empty);
			this.pressurescroll.Location = new Point(8, this.normalcolor.Bottom + 8);
			this.pressurescroll.Size = this.pressurescroll.GetPreferredSize(new Size(600, 0));

			int right = Math.Max(Math.Max(this.keygroup.Right, this.shiftcolor.Right), this.pressurescroll.Right);
			this.Size = new Size(right + 8, this.pressurescroll.Bottom + 8);
			this.MinimumSize = this.Size;
			this.MaximumSize = this.Size;
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Key, tolerance, aperture and bleed go to FillToolState, while pressure and both colours
		/// go to MouseToolState; InitializeComponent reads them back.
		/// </summary>
		protected void FillTool_Closed(FocusableControl c)
		{
			FillToolState.keygroupindex_ = keygroup.SelectedIndexes;
			FillToolState.tolerancescrollvalue_ = tolerancescroll.Value;
			FillToolState.aperturescrollvalue_ = aperturescroll.Value;
			FillToolState.bleedscrollvalue_ = bleedscroll.Value;
			MouseToolState.pressurescrollvalue_ = pressurescroll.Value;
			MouseToolState.normalcolorcolor_ = normalcolor.SelectedColor;
			MouseToolState.shiftcolorcolor_ = shiftcolor.SelectedColor;
		}
	}
}
