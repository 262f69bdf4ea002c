/*
 * Paints shapes onto a raw image layer from mouse strokes, with a panel for shape, edge, corner,
 * repetition, size, pressure and two colours. StartDraw keeps an undo copy and a per-pixel mask.
 * ContinueDraw passes the current settings to DrawShape on each move, and DrawShape weighs the
 * pixels near the shape and feeds them to a pixel drawer. The settings persist in static fields
 * from one panel to the next.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;

namespace light
{
	/// <summary>
	/// Static settings that outlive a panel: they are read when a panel is built and written when
	/// it closes.
	/// </summary>
	internal class DrawingToolState : MouseToolState
	{
		public DrawingToolState()
		{
		}

		public static float sizescrollvalue_ = (float) (20.0);
		public static int shapegroupindex_ = 0;
		public static int edgegroupindex_ = 0;
		public static int cornergroupindex_ = 0;
		public static int repetgroupindex_ = 0;
	}

	internal unsafe class DrawingTool : MouseTool
	{
		public DrawingTool(Control parent, string name) : base(parent, name)
		{
			// If InitializeComponent throws, the half-built control is disposed before the
			// exception leaves.
			bool constructed = false;
			try
			{
				InitializeComponent();
				lastDrawTime_ = (ulong) (0L);
				random_ = null;
				constructed = true;
			}
			finally
			{
				if (!constructed) base.Dispose(true);
			}
		}

		public override string GetFormTitle()
		{
			return ("Drawing Tool");
		}

		public override Cursor GetCursor()
		{
			return (Turds.instance_.Pencil_cur);
		}

		/// <summary>
		/// Only the left button starts a stroke; the OR with 6 makes a left press return 6 whatever
		/// the first step returns.
		/// </summary>
		public override int StartDraw(PointF where, MouseButtons button, RawLayer* image,
		                              ImageViewer viewer)
		{
			if (button != MouseButtons.Left)
				return 0;
			start_ = where;
			lastDrawTime_ = 0;
			clearUndo();
			keepUndo(image);
			StartMask(ref done_, image);
			return ContinueDraw(where, button, image, viewer) | 6;
		}

		public override int ContinueDraw(PointF where, MouseButtons button, RawLayer* image,
		                                 ImageViewer viewer)
		{
			if (!canUndo(image))
				return 0;
			int shape = shapegroup.SelectedIndex;
			// Spot adds to the image as the mouse moves, paced by NextDraw; every other shape
			// calls keepUndo first.
			if (shape != 0)
				keepUndo(image);
			else if (!NextDraw(repetgroup.SelectedIndex, ref lastDrawTime_))
				return 0;
			if (random_ == null)
				random_ = new Random();

			PixelDrawer* drawer = stackalloc PixelDrawer[1];
			Module1.PixelDrawerInit(drawer, (ModifierKeys & Keys.Shift) != 0 ? shiftcolor.SelectedColor : normalcolor.SelectedColor);
			// Strength is pressure over 100, so 50 gives 0.5, and holding Shift picks the drawer
			// colour. The mask is passed only for Spot with Once Only or nothing chosen. Each
			// weight is scaled by MAX_VALUE, so 1 becomes 65535.
			DrawShape(image, shape, edgegroup.SelectedIndex, cornergroup.SelectedIndex, sizescroll.Value,
			          pressurescroll.Value / 100, start_, where, random_, shape == 0 && repetgroup.SelectedIndex <= 0 ? done_ : null,
			          delegate(RawLayerPixel* pixel, float weight) { Module1.PixelDrawerDraw(drawer, pixel, (uint) (weight * MAX_VALUE)); });
			// A Spot trail continues from this point; other shapes keep the press point as their
			// start.
			if (shape == 0)
				start_ = where;
			return 6;
		}

		// A new stroke: a mask of the weight each pixel got so far (for "Once Only").
		internal static void StartMask(ref float* mask, RawLayer* image)
		{
			// Frees any earlier mask, then allocates one zeroed float per pixel, in the same order
			// as target_.
			if (mask != null)
				Module1.free(mask);
			uint bytes = (uint) (image->width_ * image->height_ * sizeof(float));
			mask = (float*) Module1.malloc(bytes);
			for (uint i = 0; i < bytes / sizeof(float); i++)
				mask[i] = 0;
		}

		// Whether to draw a spot now: at most every 200 ms (Slow), 50 ms (Fast) or at every move
		// (Maximum); with "Once Only" the spots build up no more than a single spot does.
		// (The shapes after Spot stretch from the start point and are drawn afresh on the kept image.)
		internal static bool NextDraw(int repetition, ref ulong lastTime)
		{
			// Milliseconds; waits is indexed by repetition, so Slow last drawn at 1000 is refused
			// at 1120 (120 < 200) and allowed at 1200. A lastTime of 0 always draws.
			ulong now = (ulong) (DateTime.Now.Ticks / 10000);
			ulong[] waits = {0, 200, 50, 0};
			if (repetition > 0 && lastTime != 0 && now - lastTime < waits[repetition])
				return false;
			lastTime = now;
			return true;
		}

		internal delegate void ShapePixel(RawLayerPixel* pixel, float weight);

		// Weighs the pixels of a shape from s to e (Spot: a trail from s to e, Line, Rectangle, Frame,
		// Disk and Circle round s through e) of the given size, with its edge (Hard, Soft, Gaussian,
		// Fuzzy) and corner (Square, Round, Flare, X Flare), and hands each on with its weight times
		// strength. With a mask a pixel only gets what it lacks of its weight so far.
		internal static void DrawShape(RawLayer* image, int shape, int edge, int corner, float size, float strength,
		                               PointF s, PointF e, Random random, float* mask, ShapePixel draw)
		{
			// The radius is half the size, at least half a pixel; Gaussian weights stay above 0
			// past r, so its scan reaches 2r.
			float r = Math.Max(size / 2, 0.5f);
			float reach = edge == 2 ? 2 * r : r;
			float lx = e.X - s.X, ly = e.Y - s.Y;
			float len = (float) Math.Sqrt(lx * lx + ly * ly);
			// Disk and Circle centre a square of side 2*len on s; other shapes span s and e. The
			// scan widens this box by reach and clips it to the image.
			RectangleF box = shape >= 4 ? new RectangleF(s.X - len, s.Y - len, 2 * len, 2 * len)
				: RectangleF.FromLTRB(Math.Min(s.X, e.X), Math.Min(s.Y, e.Y), Math.Max(s.X, e.X), Math.Max(s.Y, e.Y));
			int x1 = Math.Max(0, (int) Math.Floor(box.Left - reach)), y1 = Math.Max(0, (int) Math.Floor(box.Top - reach));
			int x2 = Math.Min(image->width_ - 1, (int) Math.Ceiling(box.Right + reach));
			int y2 = Math.Min(image->height_ - 1, (int) Math.Ceiling(box.Bottom + reach));
			for (int y = y1; y <= y2; y++)
				for (int x = x1; x <= x2; x++)
				{
					float px = x + 0.5f, py = y + 0.5f;
					float a, b;		// how far the pixel is outside the shape, along and across
					float ox = Math.Max(0, Math.Max(box.Left - px, px - box.Right));
					float oy = Math.Max(0, Math.Max(box.Top - py, py - box.Bottom));
					float dist = (float) Math.Sqrt((px - s.X) * (px - s.X) + (py - s.Y) * (py - s.Y));
					switch (shape)
					{
					case 0:
					case 1:
						// a is how far the pixel lies past either end of the segment, measured
						// along it, and b how far it lies off it; at zero length they become the x
						// and y offsets from s.
						float t = len > 0 ? ((px - s.X) * lx + (py - s.Y) * ly) / len : 0;
						a = t < 0 ? -t : t > len ? t - len : 0;
						b = len > 0 ? Math.Abs((px - s.X) * ly - (py - s.Y) * lx) / len : Math.Abs(py - s.Y);
						if (len == 0) a = Math.Abs(px - s.X);
						break;
					case 2:
						a = ox; b = oy;
						break;
					case 3:
						a = ox; b = oy;
						// Inside a frame, a is the distance to the nearest side, so the weight
						// fades inward over r.
						if (a == 0 && b == 0)
							a = Math.Min(Math.Min(px - box.Left, box.Right - px), Math.Min(py - box.Top, box.Bottom - py));
						break;
					case 4:
						a = Math.Max(0, dist - len); b = 0;
						break;
					default:
						a = Math.Abs(dist - len); b = 0;
						break;
					}
					float d;
					// For a = b = 1, Square gives 1, Round 1.41, Flare 2 and X Flare 4, so the
					// later choices cut deeper into the diagonals.
					switch (corner)
					{
					case 0: d = Math.Max(a, b); break;
					case 1: d = (float) Math.Sqrt(a * a + b * b); break;
					case 2: d = a + b; break;
					default: d = (float) Math.Sqrt(a) + (float) Math.Sqrt(b); d *= d; break;
					}
					float q = d / r, w;
					// Gaussian gives 0.135 at r, and Fuzzy sets a pixel fully with probability 1 -
					// q. Soft goes negative past r and is skipped below.
					switch (edge)
					{
					case 0: w = q <= 1 ? 1 : 0; break;
					case 1: w = 1 - q; break;
					case 2: w = (float) Math.Exp(-2 * q * q); break;
					default: w = random.NextDouble() >= q ? 1 : 0; break;
					}
					w *= strength;
					if (w <= 0)
						continue;
					int i = y * image->width_ + x;
					// The mask holds the largest weight each pixel has had this stroke. With had
					// 0.5 and w 0.8, the new weight is (0.3)/(0.5) = 0.6, and weights not above
					// had are skipped.
					if (mask != null)
					{
						float had = mask[i];
						if (w <= had)
							continue;
						mask[i] = w;
						w = (w - had) / (1 - had);
					}
					draw(&image->target_[i], w);
				}
		}

		public override int EndDraw(PointF where, MouseButtons button, RawLayer* image,
		                            ImageViewer viewer)
		{
			if (done_ != null)
				Module1.free(done_);
			done_ = null;
			clearUndo();
			return (0);
		}

		public override bool NeedUndo(RawLayer* image)
		{
			return (true);
		}

		/// <summary>
		/// Loads each control from the saved state and stacks the controls 8 pixels apart. The
		/// panel's size is then fixed to reach the right edge of shiftcolor or pressurescroll,
		/// whichever lies further out.
		/// </summary>
		protected void InitializeComponent()
		{
			this.sizescroll = new light.ValueControl();
			this.pressurescroll = new light.ValueControl();
			this.shapegroup = new light.RadioGroup();
			this.edgegroup = new light.RadioGroup();
			this.cornergroup = new light.RadioGroup();
			this.repetgroup = new light.RadioGroup();
			this.normalcolor = new light.ColorControl();
			this.shiftcolor = new light.ColorControl();
			this.SuspendLayout();
			this.shapegroup.SuspendLayout();
			this.edgegroup.SuspendLayout();
			this.cornergroup.SuspendLayout();
			this.repetgroup.SuspendLayout();
			// 
			// normalcolor
			// 
			this.normalcolor.Text = ("Normal Color");
			this.normalcolor.TabIndex = 4;
			this.normalcolor.TabStop = true;
			// 
			// shiftcolor
			// 
			this.shiftcolor.Text = ("Shift Color");
			this.shiftcolor.TabIndex = 5;
			this.shiftcolor.TabStop = true;
			// 
			// sizescroll
			// 
			this.sizescroll.Resolution = (float) (0.10000000000000001);
			this.sizescroll.Minimum = (float) (1.0);
			this.sizescroll.Maximum = (float) (100.0);
			this.sizescroll.Name = "sizescroll";
			this.sizescroll.Text = ("Size:");
			this.sizescroll.TabIndex = 6;
			this.sizescroll.Accelerate = true;
			// 
			// pressurescroll
			// 
			this.pressurescroll.Resolution = (float) (1.0);
			this.pressurescroll.Minimum = (float) (1.0);
			this.pressurescroll.Maximum = (float) (100.0);
			this.pressurescroll.Name = "pressurescroll";
			this.pressurescroll.Text = ("Pressure:");
			this.pressurescroll.TabIndex = 7;
			this.pressurescroll.Accelerate = true;
			this.pressurescroll.Percent = true;
			// 
			// shapegroup
			// 
			((UserControl) (this.shapegroup)).AutoSize = true;
			this.shapegroup.Name = "shapegroup";
			this.shapegroup.TabIndex = 0;
			this.shapegroup.TabStop = true;
			((UserControl) (this.shapegroup)).Text = ("Shape");
			this.shapegroup.RowCount = 2;
			this.shapegroup.Choices = new string[] {"Spot", "Line", "Rectangle", "Frame", "Disk", "Circle"};
			// 
			// edgegroup
			// 
			((UserControl) (this.edgegroup)).AutoSize = true;
			this.edgegroup.Name = "edgegroup";
			this.edgegroup.TabIndex = 1;
			this.edgegroup.TabStop = true;
			((UserControl) (this.edgegroup)).Text = ("Edge");
			this.edgegroup.RowCount = 1;
			this.edgegroup.Choices = new string[] {"Hard", "Soft", "Gaussian", "Fuzzy"};
			// 
			// cornergroup
			// 
			((UserControl) (this.cornergroup)).AutoSize = true;
			this.cornergroup.Name = "cornergroup";
			this.cornergroup.TabIndex = 2;
			this.cornergroup.TabStop = true;
			((UserControl) (this.cornergroup)).Text = ("Corner");
			this.cornergroup.RowCount = 1;
			this.cornergroup.Choices = new string[] {"Square", "Round", "Flare", "X Flare"};
			// 
			// repetgroup
			// 
			((UserControl) (this.repetgroup)).AutoSize = true;
			this.repetgroup.Name = "repetgroup";
			this.repetgroup.TabIndex = 3;
			this.repetgroup.TabStop = true;
			((UserControl) (this.repetgroup)).Text = ("Repetition");
			this.repetgroup.RowCount = 1;
			this.repetgroup.Choices = new string[] {"Once Only", "Slow", "Fast", "Maximum"};
			this.sizescroll.Value = DrawingToolState.sizescrollvalue_;
			this.pressurescroll.Value = MouseToolState.pressurescrollvalue_;
			this.shapegroup.SelectedIndex = DrawingToolState.shapegroupindex_;
			this.edgegroup.SelectedIndex = DrawingToolState.edgegroupindex_;
			this.cornergroup.SelectedIndex = DrawingToolState.cornergroupindex_;
			this.repetgroup.SelectedIndex = DrawingToolState.repetgroupindex_;
			this.normalcolor.SelectedColor = MouseToolState.normalcolorcolor_;
			this.shiftcolor.SelectedColor = MouseToolState.shiftcolorcolor_;
			this.Closed += new ClosedEventHandler(this.DrawingTool_Closed);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.shapegroup);
			this.Controls.Add(this.edgegroup);
			this.Controls.Add(this.cornergroup);
			this.Controls.Add(this.repetgroup);
			this.Controls.Add(this.pressurescroll);
			this.Controls.Add(this.sizescroll);
			this.Controls.Add(this.normalcolor);
			this.Controls.Add(this.shiftcolor);
			this.Name = ("DrawingTool");
			this.shapegroup.ResumeLayout(true);
			this.shapegroup.Location = new System.Drawing.Point(8, 8);
			this.shapegroup.Size = this.shapegroup.GetPreferredSize(new System.Drawing.Size(600, 50));
			this.edgegroup.ResumeLayout(true);
			this.edgegroup.Location = new System.Drawing.Point(8, this.shapegroup.Bottom + 8);
			this.edgegroup.Size = this.edgegroup.GetPreferredSize(new System.Drawing.Size(600, 50));
			this.cornergroup.ResumeLayout(true);
			this.cornergroup.Location = new System.Drawing.Point(8, this.edgegroup.Bottom + 8);
			this.cornergroup.Size = this.cornergroup.GetPreferredSize(new System.Drawing.Size(600, 50));
			this.repetgroup.ResumeLayout(true);
			this.repetgroup.Location = new System.Drawing.Point(8, this.cornergroup.Bottom + 8);
			this.repetgroup.Size = this.repetgroup.GetPreferredSize(new System.Drawing.Size(600, 50));
			this.normalcolor.Location = new System.Drawing.Point(8, this.repetgroup.Bottom + 8);
			this.normalcolor.Size = this.normalcolor.GetPreferredSize(new System.Drawing.Size(0, 0));
			this.shiftcolor.Location = new System.Drawing.Point(this.normalcolor.Right + 8, this.normalcolor.Top);
			this.shiftcolor.Size = this.shiftcolor.GetPreferredSize(new System.Drawing.Size(0, 0));
			this.sizescroll.Location = new System.Drawing.Point(8, this.normalcolor.Bottom + 8);
			this.sizescroll.Size = this.sizescroll.GetPreferredSize(new System.Drawing.Size(600, 0));
			this.pressurescroll.Location = new System.Drawing.Point(8, this.sizescroll.Bottom + 8);
			this.pressurescroll.Size = this.pressurescroll.GetPreferredSize(new System.Drawing.Size(600, 0));
			int right;
			if (this.shiftcolor.Right > this.pressurescroll.Right)
			{
				right = this.shiftcolor.Right;
			}
			else
			{
				right = this.pressurescroll.Right;
			}

			this.Size = new System.Drawing.Size(right + 8, this.pressurescroll.Bottom + 8);
			this.MinimumSize = this.Size;
			this.MaximumSize = this.Size;
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Saves the settings back to the static state for the next panel.
		/// </summary>
		protected void DrawingTool_Closed(FocusableControl c)
		{
			DrawingToolState.sizescrollvalue_ = this.sizescroll.Value;
			MouseToolState.pressurescrollvalue_ = this.pressurescroll.Value;
			DrawingToolState.shapegroupindex_ = this.shapegroup.SelectedIndex;
			DrawingToolState.edgegroupindex_ = this.edgegroup.SelectedIndex;
			DrawingToolState.cornergroupindex_ = this.cornergroup.SelectedIndex;
			DrawingToolState.repetgroupindex_ = this.repetgroup.SelectedIndex;
			MouseToolState.normalcolorcolor_ = this.normalcolor.SelectedColor;
			MouseToolState.shiftcolorcolor_ = this.shiftcolor.SelectedColor;
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				base.Dispose(true);
			}
			else
			{
				base.Dispose(false);
			}
		}

		protected ValueControl sizescroll;
		protected ValueControl pressurescroll;
		protected RadioGroup shapegroup;
		protected RadioGroup edgegroup;
		protected RadioGroup cornergroup;
		protected RadioGroup repetgroup;
		protected ColorControl normalcolor;
		protected ColorControl shiftcolor;
		protected PointF start_;
		protected UInt64 lastDrawTime_;
		protected Random random_;
		/// <summary>
		/// The stroke mask, allocated by StartMask and freed by EndDraw.
		/// </summary>
		protected float* done_;
		protected static int MAX_VALUE = (int) (0xFFFFL);
	}
}
