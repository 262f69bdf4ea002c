/*
 * Previews a blur on a 200 pixel center crop of the viewer's image and on a generated
 * checkerboard, redrawing both when the radius, method or edge option changes. The selected method
 * builds a BlurFunction that gives a weight for each pixel offset, and perform turns those weights
 * into taps and averages every pixel over them. Every control event goes through UpdateGraph, and
 * ok_ records whether OK closed the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace light
{
	/// <summary>
	/// blurFactor maps an offset from the center pixel and the radius to a weight; perform drops
	/// any weight at or below 0.0001.
	/// </summary>
	abstract class BlurFunction : IDisposable {
		public BlurFunction() {
		}
		public abstract double blurFactor( double xoff, double yoff, double radius );

		private void Cleanup() { }

        #region IDisposable Members

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
		}

        #endregion

        #region IDisposable Members

        public void Dispose()
		{
			this.Dispose( true );
			GC.SuppressFinalize( this );
		}

        #endregion
    }
				
	/// <summary>
	/// Summary description for BlurEditSheet.
	/// </summary>
	partial class BlurTool : System.Windows.Forms.Form, ImageTransform
	{
		/// <summary>
		/// Set true only by the OK button; any other way of closing leaves it false.
		/// </summary>
		public bool ok_;

		private ImageViewer viewer_;

		private BlurFunction blurfunc_;

		/// <summary>
		/// InitializeComponent makes the first UpdateGraph call with this true, so the
		/// constructor's own call already passes false to CopyAndApply.
		/// </summary>
		private bool firstupdate_;

		public static int MAX_VALUE = 65535;

		public BlurTool( ImageViewer v ) 
		{
			// Must be assigned before InitializeComponent, which copies a center crop out of it.
			viewer_  = v;
			blurfunc_ = null;
			firstupdate_ = true;

			// Required for Windows Form Designer support
			InitializeComponent();
			
			UpdateGraph();

			ok_ = false;
		}

		private ValueControl parameterscroll;
		private System.Windows.Forms.Button okbutton;
		private System.Windows.Forms.Button cancelbutton;
		private ImageViewer originalview;
		private ImageViewer resultview;
		private ImageViewer originalpattern;
		private ImageViewer resultpattern;
		private RadioGroup methodlist;
		private System.Windows.Forms.CheckBox edgecheck;

        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void Cleanup()
		{
		}

		/// <summary>
		/// The form's size is fixed by making MinimumSize and MaximumSize equal the laid-out size.
		/// </summary>
		private unsafe void InitializeComponent()
		{
			this.methodlist          = new RadioGroup();
			this.SuspendLayout();
			this.methodlist.SuspendLayout();
			// 
			// parameterscroll
			// 
			this.parameterscroll         = new ValueControl();
			this.parameterscroll.Accelerate = true;
			this.parameterscroll.Resolution = 0.05f;
			this.parameterscroll.Minimum = 0.1f;
			this.parameterscroll.Maximum = 15f;
			this.parameterscroll.Value = 1;
			this.parameterscroll.Text = "Radius:";
			this.parameterscroll.Name = "parameterscroll";
			this.parameterscroll.ValueChanged += new System.EventHandler(this.parameterscroll_ValueChanged);
			// 
			// methodlist
			// 
			((System.Windows.Forms.UserControl)this.methodlist).Text = "Method:";
			this.methodlist.Choices = new System.String[] {
	"Square",
	"Circle",
	"Gaussian",
	"Fuzzy Gaussian"};
			this.methodlist.SelectedIndex = 0;
			this.methodlist.Name = "methodlist";
			this.methodlist.RowCount = 4;
			this.methodlist.SelectedChanged += new System.EventHandler(this.methodlist_SelectedChanged);
			// 
			// okbutton
			// 
			this.okbutton = new System.Windows.Forms.Button();
			this.okbutton.Font = MyStyle.BigButtonFont;
			this.okbutton.Name = "okbutton";
			this.okbutton.Text = "OK";
			this.okbutton.BackColor = SystemColors.HotTrack;
			this.okbutton.ForeColor = SystemColors.HighlightText;
			this.okbutton.Click += new System.EventHandler(this.okbutton_Click);
			// 
			// cancelbutton
			// 
			this.cancelbutton = new System.Windows.Forms.Button();
			this.cancelbutton.Font = MyStyle.BigButtonFont;
			this.cancelbutton.Name = "cancelbutton";
			this.cancelbutton.Text = "Cancel";
			this.cancelbutton.BackColor = SystemColors.HotTrack;
			this.cancelbutton.ForeColor = SystemColors.HighlightText;
			this.cancelbutton.Click += new System.EventHandler(this.cancelbutton_Click);
			// 
			// originalview
			// 
			this.originalview = new ImageViewer( this, "original", null, true );
			this.originalview.Name = "originalview";
			this.originalview.ResizeMode = ResizeModeList.Zoom100;
			// 
			// resultview
			// 
			this.resultview = new ImageViewer( this, "result", null, true );
			this.resultview.Name = "resultview";
			this.resultview.ResizeMode = ResizeModeList.Zoom100;
			// 
			// originalpattern
			// 
			this.originalpattern = new ImageViewer( this, "originalpattern", null, true );
			this.originalpattern.Name = "originalpattern";
			this.originalpattern.ResizeMode = ResizeModeList.FitWidth;
			// 
			// resultpattern
			// 
			this.resultpattern = new ImageViewer( this, "resultpattern", null, true );
			this.resultpattern.Name = "resultpattern";
			this.resultpattern.ResizeMode = ResizeModeList.FitWidth;
			// 
			// edgecheck
			// 
			this.edgecheck = new CheckBox();
			edgecheck.AutoSize = true;
			this.edgecheck.Name = "edgecheck";
			this.edgecheck.Text = "Edge Only";
			this.edgecheck.BackColor = SystemColors.Info;
			this.edgecheck.Font = MyStyle.ListFont;
			this.edgecheck.CheckStateChanged += new System.EventHandler(this.edgecheck_Click);
			// 
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add( this.resultview );
			this.Controls.Add( this.originalview );
			this.Controls.Add( this.originalpattern );
			this.Controls.Add( this.resultpattern );
			this.Controls.Add(this.cancelbutton);
			this.Controls.Add(this.okbutton);
			this.Controls.Add(this.parameterscroll);
			this.Controls.Add(this.methodlist);
			this.Controls.Add(this.edgecheck);
			this.Name = "BlurTool";
			this.Text = "Blur Tool";
			Icon = Turds.instance_.appicon_ico;

			SizeGripStyle = SizeGripStyle.Hide;

			this.originalview.Location = new System.Drawing.Point(8, 8);
			this.originalview.Size = new System.Drawing.Size(400,400);
			this.originalpattern.Location = new System.Drawing.Point(originalview.Left, originalview.Bottom + 8 );
			this.originalpattern.Size = new System.Drawing.Size(300,200);
			this.resultview.Location = new System.Drawing.Point(originalview.Right + 8, 8);
			this.resultview.Size = new System.Drawing.Size(400,400);
			this.resultpattern.Location = new System.Drawing.Point(resultview.Right - 300, resultview.Bottom + 8 );
			this.resultpattern.Size = new System.Drawing.Size(300,200);
			Size s;
			s = methodlist.GetPreferredSize( Size.Empty );
			methodlist.Size = s;
			int xmid = resultview.Right - 8;
			methodlist.Location = new Point( (xmid - methodlist.Width) / 2 + 8, originalview.Bottom + 8 );
			this.edgecheck.Location = new Point( methodlist.Left, methodlist.Bottom + 4 );
			this.parameterscroll.Location = new Point( this.originalview.Left, this.originalpattern.Bottom + 8 );
			s.Width = resultview.Right - originalview.Left;
			s.Height = 0;
			s = this.parameterscroll.GetPreferredSize( s );
			parameterscroll.Size = s;
			this.okbutton.Size = MyStyle.BigButtonSize;
			this.okbutton.Location = new Point( this.originalview.Left, this.parameterscroll.Bottom + 8 );
			this.cancelbutton.Size = MyStyle.BigButtonSize;
			this.cancelbutton.Location = new Point( this.resultview.Right - MyStyle.BigButtonSize.Width, this.parameterscroll.Bottom + 8 );
			this.ClientSize = new System.Drawing.Size( this.cancelbutton.Right + 8, this.cancelbutton.Bottom + 8 );
			this.MinimumSize = this.Size;
			this.MaximumSize = this.Size;
			this.methodlist.ResumeLayout(false);
			this.methodlist.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

			this.originalview.CopyAndApply( viewer_, new CenterCrop( 200 ), true );
			this.originalpattern.loadLayer( GenerateTestPattern( 60, 40 ), "Test pattern" );

			UpdateGraph();
		}
		#endregion

		/// <summary>
		/// Indexes 0 to 3 follow the order of the Choices array; both previews are then recomputed
		/// through perform.
		/// </summary>
		void UpdateGraph() {
			switch ( methodlist.SelectedIndex ) {
				case 0: blurfunc_ = new SquareBlur(); break;
				case 1: blurfunc_ = new CircleBlur(); break;
				case 2: blurfunc_ = new GaussianBlur(); break;
				case 3: blurfunc_ = new FuzzBlur(); break;
			}
			this.resultview.CopyAndApply( originalview, this, firstupdate_ );
			this.resultpattern.CopyAndApply( originalpattern, this, firstupdate_ );

			firstupdate_ = false;
		}

		// Each pixel becomes the mean of its neighbours weighted by the blur function;
		// with "Edge Only" a pixel takes the blur only as far as it differs from it (edges)
		public unsafe virtual RawLayer* perform( RawLayer* l ) {
			double radius = parameterscroll.Value;
			// For radius 1 the reach is ceil(1.5) + 1 = 3, giving a 7 by 7 grid of candidate
			// offsets.
			int reach = (int) Math.Ceiling( radius * 1.5 ) + 1;
			var taps = new System.Collections.Generic.List<double[]>();
			for ( int dy = -reach; dy <= reach; dy++ )
				for ( int dx = -reach; dx <= reach; dx++ ) {
					double f = blurfunc_.blurFactor( dx, dy, radius );
					// Weights are rebuilt on each call, so FuzzBlur draws a new random kernel
					// every redraw; each function gives the center weight 1 for any radius of at
					// least 0.1, so that tap is always kept.
					if ( f > 0.0001 ) taps.Add( new double[] { dx, dy, f } );
				}
			int w = l->width_, h = l->height_;
			RawLayer* result = Module1.RawLayerInit( (RawLayer*) Module1.@new( (uint) sizeof( RawLayer ) ) )->op_assign( l );
			for ( int y = 0; y < h; y++ )
				for ( int x = 0; x < w; x++ ) {
					double[] sum = new double[4];
					double wsum = 0;
					foreach ( double[] tap in taps ) {
						int sx = x + (int) tap[0], sy = y + (int) tap[1];
						// Out-of-range taps are left out of wsum as well, so border pixels average
						// only their in-range neighbours, and the center tap keeps wsum above
						// zero.
						if ( sx < 0 || sy < 0 || sx >= w || sy >= h ) continue;
						ushort* c = (ushort*) ( l->target_ + sy * w + sx );
						for ( int i = 0; i < 4; i++ ) sum[i] += tap[2] * c[i];
						wsum += tap[2];
					}
					ushort* o = (ushort*) ( result->target_ + y * w + x );
					double amount = 1;
					if ( edgecheck.Checked ) {
						amount = 0;
						// Edge strength is the largest difference over the first three channels
						// between mean and pixel, scaled so one eighth of the full range gives 1;
						// a difference of 4096 gives about 0.5, moving the pixel halfway to the
						// mean.
						for ( int i = 0; i < 3; i++ ) amount = Math.Max( amount, Math.Abs( sum[i] / wsum - o[i] ) * 8 / MAX_VALUE );
						amount = Math.Min( amount, 1 );
					}
					// Adding 0.5 rounds to nearest; with amount 1 the stored value is the weighted
					// mean itself.
					for ( int i = 0; i < 4; i++ ) o[i] = (ushort) ( o[i] + amount * ( sum[i] / wsum - o[i] ) + 0.5 );
				}
			return result;
		}

		// A checkerboard of 5 pixel squares with a white cross through it
		unsafe RawLayer* GenerateTestPattern( int w, int h ) {
			RawLayer* l = Module1.RawLayerInit( (RawLayer*) Module1.@new( (uint) sizeof( RawLayer ) ) );
			Module1.RawLayerResize( l, (uint) w, (uint) h );
			ushort* c = (ushort*) l->target_;
			for ( int y = 0; y < h; y++ )
				for ( int x = 0; x < w; x++, c += 4 ) {
					// For a 60 by 40 pattern the forced white cross is column 30 and row 20.
					bool white = x == w / 2 || y == h / 2 || ( x / 5 + y / 5 ) % 2 == 0;
					c[0] = c[1] = c[2] = (ushort) ( white ? MAX_VALUE : 0 );
					c[3] = (ushort) MAX_VALUE;
				}
			return l;
		}

		private void edgecheck_Click(object sender, System.EventArgs e)
		{
			UpdateGraph();
		}

		private void okbutton_Click(object sender, System.EventArgs e)
		{
			ok_ = true;
			Close();
		}

		private void cancelbutton_Click(object sender, System.EventArgs e)
		{
			ok_ = false;
			Close();
		}

		private void parameterscroll_ValueChanged(object sender, System.EventArgs e)
		{
			UpdateGraph();
		}

		private void methodlist_SelectedChanged(object sender, System.EventArgs e)
		{
			UpdateGraph();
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
	}

	class SquareBlur : BlurFunction {
		/// <summary>
		/// Weight depends on the larger absolute offset: 1 within radius, 0 beyond radius + 1,
		/// linear between, so radius 1.5 gives offset 2 a weight of 0.5 and offset 3 none.
		/// </summary>
		public override double blurFactor(double xoff, double yoff, double radius) {
			if ( xoff < 0 )
				xoff = -xoff;
			if ( yoff < 0 )
				yoff = -yoff;

			double v, m;
			if ( xoff > yoff )
				m = xoff;
			else
				m = yoff;
			v = radius + 1 - m;
			if ( v < 0 )
				v = 0;
			else if ( v > 1 )
				v = 1;

			return v;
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
		private void Cleanup() { }
	}

	class CircleBlur : BlurFunction {
		public override double blurFactor(double xoff, double yoff, double radius) {
			// Same ramp on Euclidean distance: radius 1 gives offset (1,1) a weight of 2 - 1.414 =
			// 0.586 and (2,0) none.
			double v = radius + 1 - Math.Sqrt( xoff * xoff + yoff * yoff );
			if ( v < 0 )
				v = 0;
			else if ( v > 1 )
				v = 1;

			return v;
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
		private void Cleanup() { }
	}

	class GaussianBlur : BlurFunction {
		public override double blurFactor(double xoff, double yoff, double radius) {
			if ( xoff == 0 && yoff == 0 )
				return 1;
			// Radius 1 gives offset (1,0) exp(-3), about 0.05, and (2,0) about 0.000006, which
			// perform discards.
			return Math.Exp( (xoff * xoff + yoff * yoff) * -3 / (radius * radius) );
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
		private void Cleanup() { }
	}

	class FuzzBlur : BlurFunction {
		public static Random random_ = new Random();

		public override double blurFactor(double xoff, double yoff, double radius) {
			if ( xoff == 0 && yoff == 0 )
				return 1;
			// The random factor lies in [0,1), so no offset exceeds its Gaussian weight.
			return random_.NextDouble() * Math.Exp( (xoff * xoff + yoff * yoff) * -3 / (radius * radius) );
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
		private void Cleanup() { }
	}

}
