/*
 * Runs a brightness dialog with the caller's image on the left and a preview on the right.
 * UpdateGraph builds a curve from the method list and slider, draws it, and passes this form as
 * the transform to resultview.CopyAndApply. perform turns the curve into a 16-bit lookup table,
 * remaps a copied layer and plots its brightness histogram. ok_ records which button closed the
 * form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace light {
	class BrightnessTool : Form, ImageTransform {

		public bool
			ok_;

		private ImageViewer
			viewer_;

		private GraphFunction
			func_;

		private bool
			firstupdate_,
			stopupdate_;


		/// <summary>
		/// ok_ starts false, so closing the window any way but OK reads as cancelled.
		/// </summary>
		public BrightnessTool(ImageViewer v)
		{
			viewer_ = v;
			func_ = null;
			firstupdate_ = true;
			stopupdate_ = false;

			try {
				InitializeComponent();
				UpdateGraph();
				ok_ = false;
			}
			catch {
				Dispose(true);
				throw;
			}
		}

		private RadioGroup methodlist;
		private ValueControl parameterscroll;
		private System.Windows.Forms.Button okbutton;
		private System.Windows.Forms.Button cancelbutton;
		private Graph methodgraph;
		private Graph resultgraph;
		private ImageViewer originalview;
		private ImageViewer resultview;
		
		/// <summary>
		/// SelectedIndex and Value are set before their handlers are attached, so no handler runs
		/// while later controls are still null. The window size is fixed by setting MinimumSize and
		/// MaximumSize to it.
		/// </summary>
		private void InitializeComponent()
		{
			this.methodlist = new RadioGroup();
			this.SuspendLayout();
			this.methodlist.SuspendLayout();			this.methodlist.Text = "Method:";
			this.methodlist.Choices = new string[] { "Additive", "Multiplicative", "Angular", "Exponential" };
			this.methodlist.SelectedIndex = 0;
			this.methodlist.Name = "methodlist";
			this.methodlist.RowCount = 4;
			this.methodlist.SelectedChanged += new System.EventHandler(this.methodlist_SelectedChanged);
			
			this.parameterscroll = new ValueControl();
			this.parameterscroll.Accelerate = false;
			this.parameterscroll.Resolution = 0.05F;
			this.parameterscroll.Minimum = -0.75F;
			this.parameterscroll.Maximum = 0.75F;
			this.parameterscroll.Text = "Offset:";
			this.parameterscroll.Value = 0F;
			this.parameterscroll.Name = "parameterscroll";
			this.parameterscroll.ValueChanged += new System.EventHandler(this.parameterscroll_ValueChanged);
			
			this.okbutton = new System.Windows.Forms.Button();
			this.okbutton.Font = MyStyle.BigButtonFont;
			this.okbutton.Name = "okbutton";
			this.okbutton.Text = "OK";
			this.okbutton.BackColor = System.Drawing.SystemColors.HotTrack;
			this.okbutton.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.okbutton.Click += new System.EventHandler(this.okbutton_Click);
			
			this.cancelbutton = new System.Windows.Forms.Button();
			this.cancelbutton.Font = MyStyle.BigButtonFont;
			this.cancelbutton.Name = "cancelbutton";
			this.cancelbutton.Text = "Cancel";
			this.cancelbutton.BackColor = System.Drawing.SystemColors.HotTrack;
			this.cancelbutton.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.cancelbutton.Click += new System.EventHandler(this.cancelbutton_Click);

			this.methodgraph = new Graph();
			this.methodgraph.Name = "methodgraph";
			this.methodgraph.MinimumX = 0.0F;
			this.methodgraph.MaximumX = 1.0F;
			this.methodgraph.MinimumY = 0.0F;
			this.methodgraph.MaximumY = 1.0F;

			this.resultgraph = new Graph();
			this.resultgraph.Name = "resultgraph";
			this.resultgraph.MinimumX = 0.0F;
			this.resultgraph.MaximumX = 1.0F;
			this.resultgraph.MinimumY = 0.0F;
			this.resultgraph.MaximumY = 1.0F;
			
			this.originalview = new ImageViewer(this, "original", null, true);
			this.originalview.ResizeMode = ResizeModeList.FitWindow;
			this.originalview.Name = "originalview";

			this.resultview = new ImageViewer(this, "result", null, true);
			this.resultview.ResizeMode = ResizeModeList.FitWindow;
			this.resultview.Name = "resultview";
			
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add(this.resultview);
			this.Controls.Add(this.originalview);
			this.Controls.Add(this.methodgraph);
			this.Controls.Add(this.resultgraph);
			this.Controls.Add(this.cancelbutton);
			this.Controls.Add(this.okbutton);
			this.Controls.Add(this.parameterscroll);
			this.Controls.Add(this.methodlist);
			this.Name = "BrightnessTool";
			this.Text = "Brightness Tool";
			this.Icon = Turds.instance_.appicon_ico;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			
			this.originalview.Location = new System.Drawing.Point(8, 8);
			this.originalview.Size = new System.Drawing.Size(400, 400);
			
			this.resultview.Location = new System.Drawing.Point(this.originalview.Right + 8, 8);
			this.resultview.Size = new System.Drawing.Size(400, 400);
			
			this.methodgraph.Location = new System.Drawing.Point(8, this.originalview.Bottom + 8);
			this.methodgraph.Size = new System.Drawing.Size(300, 300);
			
			this.resultgraph.Location = new System.Drawing.Point(this.resultview.Right - 300, this.methodgraph.Top);
			this.resultgraph.Size = new System.Drawing.Size(300, 300);
			
			Size psize = this.methodlist.GetPreferredSize(Size.Empty);
			this.methodlist.Size = psize;
			
			int right = this.resultview.Right - 8;
			this.methodlist.Location = new System.Drawing.Point((right-this.methodlist.Width)/2 + 8, this.methodgraph.Top);
			
			this.parameterscroll.Location = new System.Drawing.Point(this.originalview.Left, this.methodgraph.Bottom + 8);
			psize = this.parameterscroll.GetPreferredSize(new System.Drawing.Size(this.resultview.Right - this.originalview.Left, 0));
			this.parameterscroll.Size = psize;
			
			this.okbutton.Location = new System.Drawing.Point(this.originalview.Left, this.parameterscroll.Bottom + 8);
			this.okbutton.Size = MyStyle.BigButtonSize;
			
			this.cancelbutton.Location = new System.Drawing.Point(this.parameterscroll.Right - MyStyle.BigButtonSize.Width, this.parameterscroll.Bottom + 8);
			this.cancelbutton.Size = MyStyle.BigButtonSize;
			
			this.ClientSize = new System.Drawing.Size(this.parameterscroll.Right + 8, this.okbutton.Bottom + 8);
			this.MinimumSize = this.Size;
			this.MaximumSize = this.Size;
			
			this.methodlist.ResumeLayout(false);
			this.methodlist.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

			this.originalview.CopyAndApply(viewer_, new LimitSize(800), true);
			UpdateGraph();
		}

		/// <summary>
		/// The lookup table in perform has MAX_VALUE + 1 entries, one per 16-bit channel value.
		/// </summary>
		public static int
			MAX_VALUE = 65535;

		private void UpdateGraph()
		{
			// Skipped while methodlist_SelectedChanged resets the slider, so no curve is built
			// from a half-updated range.
			if (!stopupdate_) {
				switch (this.methodlist.SelectedIndex) {
				case 0: // additive
					func_ = new AdditiveFunction(this.parameterscroll.Value);
					break;
				case 1: // multiplicative
					func_ = new MultiplicativeFunction(this.parameterscroll.Value, 0.0, 5.0);
					break;
				case 2: // angular
					func_ = new AngularFunction(this.parameterscroll.Value);
					break;
				case 3: // exponential
					func_ = new ExponentialFunction(this.parameterscroll.Value);
					break;
				}
				this.methodgraph.Function = func_;
				// firstupdate_ is true only on the first call.
				this.resultview.CopyAndApply(this.originalview, this, firstupdate_);
				firstupdate_ = false;
			}
		}

		/// <summary>
		/// Returns a new layer r; l is only read, as its pixels are assigned into r before editing.
		/// </summary>
		public unsafe virtual RawLayer* perform(RawLayer* l)
		{
			ushort[] map = new ushort[MAX_VALUE + 1];
			for (int i = 0; i <= MAX_VALUE; i++) {
				float y = func_.f((float)i / MAX_VALUE);
				// Clamps and rounds to nearest: y = 0.5 gives 0.5 * 65535 + 0.5 = 32768.
				map[i] = (ushort)(Math.Min(Math.Max(y, 0F), 1F) * MAX_VALUE + 0.5F);
			}
			RawLayer* r = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)))->op_assign(l);
			float[] spect = new float[256];
			RawLayerPixel* p = r->target_;
			for (int n = r->width_ * r->height_; n > 0; n--, p++) {
				p->red_ = map[p->red_];
				p->green_ = map[p->green_];
				p->blue_ = map[p->blue_];
				int b = Module1.PixelBrightness(p);
				// Negative brightness is skipped; dividing by 768 sorts values into 256 bins, e.g.
				// b = 1536 goes to bin 2.
				if (b >= 0) spect[b / (3 * 256)] += 1F;
			}
			ShowSpectrum(resultgraph, spect);
			return r;
		}

		/* Shows a histogram in a graph, scaled to its highest bar */
		public static void ShowSpectrum(Graph graph, float[] spect)
		{
			// Starting max at 1 leaves an all-zero histogram unscaled instead of dividing by zero;
			// spect is scaled in place, so the caller's array changes.
			float max = 1F;
			foreach (float v in spect) max = Math.Max(max, v);
			for (int i = 0; i < spect.Length; i++) spect[i] /= max;
			// X runs to 255.5 for 256 bins, so SpectrumFunction's truncation of x stays within
			// index 255.
			graph.MaximumX = spect.Length - 0.5F;
			graph.Function = new SpectrumFunction(spect);
		}

		private void okbutton_Click(object sender, EventArgs e)
		{
			ok_ = true;
			this.Close();
		}

		private void cancelbutton_Click(object sender, EventArgs e)
		{
			ok_ = false;
			this.Close();
		}

		private void parameterscroll_ValueChanged(object sender, System.EventArgs e)
		{
			UpdateGraph();
		}

		private void methodlist_SelectedChanged(object sender, System.EventArgs e)
		{
			this.parameterscroll.SuspendLayout();
			// Each slider assignment below may raise ValueChanged; stopupdate_ turns those calls
			// into no-ops, and one UpdateGraph at the end uses the finished range.
			stopupdate_ = true;
			switch (this.methodlist.SelectedIndex) {
			case 0: // additive
				this.parameterscroll.Accelerate = false;
				this.parameterscroll.Resolution = 0.05F;
				this.parameterscroll.Minimum = -0.75F;
				this.parameterscroll.Maximum = 0.75F;
				this.parameterscroll.Text = "Offset:";
				this.parameterscroll.Value = 0F;
				break;
			case 1: // multiplicative
				this.parameterscroll.Accelerate = true;
				this.parameterscroll.Resolution = 0.01F;
				this.parameterscroll.Minimum = 0.25F;
				this.parameterscroll.Maximum = 4.0F;
				this.parameterscroll.Text = "Slope:";
				this.parameterscroll.Value = 1F;
				break;
			case 2: // angular
				this.parameterscroll.Accelerate = false;
				this.parameterscroll.Resolution = 3F;
				this.parameterscroll.Minimum = -45F;
				this.parameterscroll.Maximum = 135F;
				this.parameterscroll.Text = "Angle:";
				// 45 degrees gives slope 1 in AngularFunction, the curve y = x.
				this.parameterscroll.Value = 45F;
				break;
			case 3: // exponential
				this.parameterscroll.Accelerate = true;
				this.parameterscroll.Resolution = 0.1F;
				this.parameterscroll.Minimum = 0.2F;
				this.parameterscroll.Maximum = 5.0F;
				this.parameterscroll.Text = "Exponent:";
				this.parameterscroll.Value = 1F;
				break;
			}
			this.parameterscroll.ResumeLayout();
			stopupdate_ = false;
			UpdateGraph();
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
			try{
			}
			finally{
				base.Dispose(true);
			}
			}
			else {
			base.Dispose(false);
			}
		}
	}
}
