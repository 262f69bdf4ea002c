/*
 * Shows a dialog that previews an edge-darkening transform on a generated grid pattern and reports
 * whether the user accepted it. InitializeComponent loads the pattern into originalpattern.
 * UpdateGraph then has resultpattern copy it and apply this form's perform, and every slider
 * change calls UpdateGraph again. OK and Cancel set ok_ before closing, so the caller reads ok_
 * once the dialog is done.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
	partial class EdgeBurnTool : Form, ImageTransform
	{
		public static int MAX_VALUE=65535;
		public bool ok_;
		
		ImageViewer viewer_;
		bool firstupdate_;
		ValueControl distancescroll;
		ValueControl intensityscroll;
		ValueControl variationscroll;
		Button okbutton;
		Button cancelbutton;
		ImageViewer originalpattern;
		ImageViewer resultpattern;
		
		public EdgeBurnTool(ImageViewer v)
		{
			viewer_=v;
			firstupdate_=true;
			
			bool ok=false;
	
			try {
				InitializeComponent();
				UpdateGraph();
				ok_=false;
	
				ok=true;
			} finally {
				// If building the controls or the first preview throws, the form is disposed
				// before the exception leaves the constructor.
				if(!ok)
					base.Dispose(true);
			}
		}
		
		void Cleanup()
		{
		}
		
		unsafe void InitializeComponent()
		{
			this.SuspendLayout();
			this.distancescroll=new ValueControl();
			this.distancescroll.Accelerate=false;
			this.distancescroll.Resolution=1.0f;
			this.distancescroll.Minimum=1.0f;
			this.distancescroll.Maximum=100.0f;
			this.distancescroll.Value=15.0f;
			this.distancescroll.Text="Distance:";
			this.distancescroll.Name="distancescroll";
			this.distancescroll.ValueChanged+=new EventHandler(distancescroll_ValueChanged);
			this.intensityscroll=new ValueControl();
			this.intensityscroll.Accelerate=false;
			this.intensityscroll.Resolution=1.0f;
			this.intensityscroll.Minimum=2.0f;
			this.intensityscroll.Maximum=50.0f;
			this.intensityscroll.Value=15.0f;
			this.intensityscroll.Text="Intensity:";
			this.intensityscroll.Name="intensityscroll";
			this.intensityscroll.ValueChanged+=new EventHandler(intensityscroll_ValueChanged);
			this.variationscroll=new ValueControl();
			this.variationscroll.Accelerate=false;
			this.variationscroll.Resolution=1.0f;
			this.variationscroll.Minimum=0.0f;
			this.variationscroll.Maximum=90.0f;
			this.variationscroll.Value=40.0f;
			this.variationscroll.Text="Variation:";
			this.variationscroll.Name="variationscroll";
			this.variationscroll.ValueChanged+=new EventHandler(variationscroll_ValueChanged);
			this.okbutton=new Button();
			this.okbutton.Font=MyStyle.BigButtonFont;
			this.okbutton.Name="okbutton";
			this.okbutton.Text="OK";
			this.okbutton.BackColor=SystemColors.HotTrack;
			this.okbutton.ForeColor=SystemColors.HighlightText;
			this.okbutton.Click+=new EventHandler(okbutton_Click);
			this.cancelbutton=new Button();
			this.cancelbutton.Font=MyStyle.BigButtonFont;
			this.cancelbutton.Name="cancelbutton";
			this.cancelbutton.Text="Cancel";
			this.cancelbutton.BackColor=SystemColors.HotTrack;
			this.cancelbutton.ForeColor=SystemColors.HighlightText;
			this.cancelbutton.Click+=new EventHandler(cancelbutton_Click);
			this.originalpattern=new ImageViewer(this, "originalpattern", null, true);
			this.originalpattern.Name="originalpattern";
			this.originalpattern.ResizeMode=ResizeModeList.FitWindow;
			this.resultpattern=new ImageViewer(this, "resultpattern", null, true);
			this.resultpattern.Name="resultpattern";
			this.resultpattern.ResizeMode=ResizeModeList.FitWindow;
			this.AutoScaleMode=AutoScaleMode.None;
			this.Controls.Add(this.distancescroll);
			this.Controls.Add(this.intensityscroll);
			this.Controls.Add(this.variationscroll);
			this.Controls.Add(this.originalpattern);
			this.Controls.Add(this.resultpattern);
			this.Controls.Add(this.cancelbutton);
			this.Controls.Add(this.okbutton);
			this.Name="EdgeBurnTool";
			this.Text="Burn Tool";
			this.Icon=Turds.instance_.appicon_ico;
			this.SizeGripStyle=SizeGripStyle.Hide;
			this.originalpattern.Location=new Point(8, 8);
			this.originalpattern.Size=new Size(300, 300);
			this.resultpattern.Location=new Point(8+originalpattern.Right, 8);
			this.resultpattern.Size=new Size(300, 300);
			this.distancescroll.Location=new Point(originalpattern.Left, originalpattern.Bottom+8);
			this.distancescroll.Size=distancescroll.GetPreferredSize(new Size(resultpattern.Right-originalpattern.Left, 0));
			this.intensityscroll.Location=new Point(originalpattern.Left, distancescroll.Bottom+8);
			this.intensityscroll.Size=intensityscroll.GetPreferredSize(new Size(resultpattern.Right-originalpattern.Left, 0));
			this.variationscroll.Location=new Point(originalpattern.Left, intensityscroll.Bottom+8);
			this.variationscroll.Size=variationscroll.GetPreferredSize(new Size(resultpattern.Right-originalpattern.Left, 0));
			this.okbutton.Size=MyStyle.BigButtonSize;
			this.okbutton.Location=new Point(originalpattern.Left, variationscroll.Bottom+8);
			this.cancelbutton.Size=MyStyle.BigButtonSize;
			this.cancelbutton.Location=new Point(resultpattern.Right-MyStyle.BigButtonSize.Width, variationscroll.Bottom+8);
			this.ClientSize=new Size(cancelbutton.Right+8, cancelbutton.Bottom+8);
			this.MinimumSize=this.Size;
			this.MaximumSize=this.Size;
			this.ResumeLayout(false);
			this.PerformLayout();
			originalpattern.loadLayer(GenerateTestPattern(60, 60), "Test pattern");
			
			UpdateGraph();
		
		}
		
		void UpdateGraph()
		{
			// firstupdate_ is passed as true only on the first call.
			resultpattern.CopyAndApply(originalpattern, this, firstupdate_);
			firstupdate_=false;
		}
		
		// Darkens the image towards its edges: Distance is the reach in percent of half the
		// shorter side, Intensity the percent of darkening at the edge, Variation the percent
		// by which the reach wavers along each edge
		public unsafe virtual RawLayer* perform(RawLayer* l)
		{
			int w=l->width_, h=l->height_;
			// Example: Distance 15 on the 60x60 pattern gives 15/200*60 = 4.5 pixels.
			float reach=distancescroll.Value/200.0f*Math.Min(w, h);
			// The work is done on a fresh copy of l, so the input layer's pixels are not written
			// here.
			RawLayer* result=Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)))->op_assign(l);
			ushort* c=(ushort*)result->target_;
			for(int y=0; y<h; y++) {
				for(int x=0; x<w; x++, c+=4) {
					// Horizontal and vertical burns multiply, so corners darken twice. The along
					// argument runs 0-1, 1-2, 2-3 and 3-4 for left, right, top and bottom, giving
					// each edge its own waver.
					float factor=(1-burn(Math.Min(x, w-1-x), reach, x<w/2 ? (float)y/h : 1+(float)y/h))
						*(1-burn(Math.Min(y, h-1-y), reach, y<h/2 ? 2+(float)x/w : 3+(float)x/w));
					for(int i=0; i<3; i++)
						c[i]=(ushort)(c[i]*factor+0.5f);
				}
			}
			return result;
		}

		float burn(int d, float reach, float along)
		{
			// The sine product lies in [-1,1], so Variation 40 scales the reach between 0.6 and
			// 1.4 times.
			reach*=1+variationscroll.Value/100.0f*(float)(Math.Sin(along*19.0)*Math.Sin(along*7.0+1.0));
			if(d>=reach)
				return 0;
			// At the edge (d=0) t is 1, so Intensity 15 darkens by 15%. The darkening falls off
			// quadratically to none at reach.
			float t=1-d/reach;
			return intensityscroll.Value/100.0f*t*t;
		}

		// Light grey squares with a darker grid between them
		unsafe RawLayer* GenerateTestPattern(int w, int h)
		{
			RawLayer* l=Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
			Module1.RawLayerResize(l, (uint)w, (uint)h);
			ushort* c=(ushort*)l->target_;
			for(int y=0; y<h; y++) {
				for(int x=0; x<w; x++, c+=4) {
					// Every tenth row and column is drawn darker, forming the grid.
					c[0]=c[1]=c[2]=(ushort)(x%10==0 || y%10==0 ? MAX_VALUE*3/5 : MAX_VALUE*9/10);
					c[3]=(ushort)MAX_VALUE;
				}
			}
			return l;
		}

		void okbutton_Click(object sender, EventArgs e)
		{
			ok_=true;
			Close();
		}
		
		void cancelbutton_Click(object sender, EventArgs e)
		{
			ok_=false;
			Close();
		}

		void distancescroll_ValueChanged(object sender, EventArgs e)
		{
			UpdateGraph();
		}

		void intensityscroll_ValueChanged(object sender, EventArgs e)
		{
			UpdateGraph();
		}

		void variationscroll_ValueChanged(object sender, EventArgs e)
		{
			UpdateGraph();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing) {
				base.Dispose(true);
			} else {
				base.Dispose(false);
			}
		}
	}
}
