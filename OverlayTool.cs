/*
 * A mouse tool that stamps the picture in pictview onto the image, centred on the pointer,
 * stretched and mixed by one of nine methods. A left press or drag sets where_ and calls
 * renderOverlay, which keeps undo for the image and draws. While a placement is held (canUndo), a
 * new press drags it by the grab offset instead of recentring. The Place button and closing the
 * tool clear the undo, fixing the placement. Control changes raise OverlayChanged with the last
 * viewer, and PropertyChangeDraw redraws the held placement.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light
{
	partial class OverlayTool : MouseTool
	{
		public delegate void OverlayChangedHandler(ImageViewer viewer, OverlayTool tool);
		public delegate void OverlaySelectHandler(OverlayTool tool);
		static uint MAX_VALUE = 65535;
		/// <summary>
		/// The picture centre in image coordinates; whereoff_ is the offset from the pointer to it
		/// during a drag.
		/// </summary>
		PointF where_;
		PointF whereoff_;
		OverlayChangedHandler changed_;
		OverlaySelectHandler select_;
		/// <summary>
		/// The viewer of the last render, passed to OverlayChanged; it is null until the first
		/// render.
		/// </summary>
		ImageViewer lastview_;
		OverlayViewer pictview;
		RadioGroup methodlist;
		ValueControl pressurescroll;
		ValueControl xstretchscroll;
		ValueControl ystretchscroll;
		Button selectbutton;
		Button placebutton;
		Button pickbutton;
		CheckBox stayinsidecheck;

		public OverlayTool(Control parent, String name, ImageDatabase imageData) : base(parent, name)
		{
			bool ok=false;
	
			try {
				InitializeComponent(imageData);
				
				changed_=null;
				lastview_=null;
				select_=null;
	
				ok=true;
			} finally {
				if(!ok)
					base.Dispose(true);
			}
		}

		public override String GetFormTitle()
		{
			return("Overlay Tool");
		}

		public override Cursor GetCursor()
		{
			return(Turds.instance_.Overlay_cur);
		}

		public unsafe override int StartDraw(PointF where, MouseButtons button, RawLayer *image, ImageViewer viewer)
		{
			switch(button)
			{
				case MouseButtons.Left:
					if(canUndo(image))
						whereoff_=new PointF(
							where_.X-where.X,
							where_.Y-where.Y);
					else
					{
						whereoff_=new PointF(0.0f, 0.0f);
						where_=where;
					}

					renderOverlay(image, viewer);
					return(6);

				default:
					return(0);
			}
		}

		public unsafe override int ContinueDraw(PointF where, MouseButtons button, RawLayer *image, ImageViewer viewer)
		{
			switch(button)
			{
				case MouseButtons.Left:
					// Example: a placement at (100,100) pressed at (110,105) gives whereoff_
					// (-10,-5); dragging to (120,105) moves it to (110,100).
					where_=new PointF(whereoff_.X+where.X, whereoff_.Y+where.Y);
					renderOverlay(image, viewer);
					return(6);

				default:
					return(0);
			}
		}

		public unsafe override void PropertyChangeDraw(RawLayer *image, ImageViewer viewer)
		{
			if(canUndo(image))
				renderOverlay(image, viewer);
		}

		// Mixes the picture, stretched and centred on where_, onto the image as it
		// was before this placement, with the chosen method and pressure.
		unsafe void renderOverlay(RawLayer *image, ImageViewer viewer)
		{
			lastview_=viewer;
			RawLayer *pict=pictview.Raw;
			// With no picture loaded nothing is drawn and no undo is kept.
			if(pict==null || pict->target_==null)
				return;
			keepUndo(image);

			float sx=xstretchscroll.Value, sy=ystretchscroll.Value;
			float w=pict->width_*sx, h=pict->height_*sy;
			float x=where_.X-w*0.5f, y=where_.Y-h*0.5f;
			if(stayinsidecheck.Checked)
			{
				// Clamps so the picture lies within the image; Max wins when the picture is
				// larger, so x becomes 0. Example: image 100 wide, w 80, x 50 gives 20.
				x=Math.Max(0.0f, Math.Min(x, image->width_-w));
				y=Math.Max(0.0f, Math.Min(y, image->height_-h));
			}

			OverlayTarget target=new OverlayTarget();
			// Converts the pressure percent to 0..65535; 50 gives 32767.
			target.transparency=(int)(pressurescroll.Value*MAX_VALUE/100.0f);
			target.width=image->width_;
			target.height=image->height_;
			target.data=image->target_;
			// Uses floor, not truncation, so a position of -0.5 maps to -1 rather than 0.
			target.destx=(int)Math.Floor(x);
			target.desty=(int)Math.Floor(y);
			PixelSourceScaleBase s;
			Module1.ScaleBaseInit(&s, (uint)pict->width_, (uint)pict->height_, pict->target_, 0.0f, 0.0f, pict->width_, pict->height_, sx, sy);

			// the mixing targets share one layout
			void *t=&target;
			// Indices follow the Choices order in InitializeComponent; index 8 and any other value
			// use the alpha replace.
			switch(methodlist.SelectedIndex)
			{
				case 0: { OverlayScaleJob j; Module1.OverlayScaleRender(Module1.OverlayScaleInit(&j, (OverlayTarget*)t, &s)); break; }
				case 1: { UnderlayScaleJob j; Module1.UnderlayScaleRender(Module1.UnderlayScaleInit(&j, (UnderlayTarget*)t, &s)); break; }
				case 2: { AddScaleJob j; Module1.AddScaleRender(Module1.AddScaleInit(&j, (AddTarget*)t, &s)); break; }
				case 3: { SubtractScaleJob j; Module1.SubtractScaleRender(Module1.SubtractScaleInit(&j, (SubtractTarget*)t, &s)); break; }
				case 4: { ReplaceScaleJob j; Module1.ReplaceScaleRender(Module1.ReplaceScaleInit(&j, (ReplaceTarget*)t, &s)); break; }
				case 5: { ReplaceRedScaleJob j; Module1.ReplaceRedScaleRender(Module1.ReplaceRedScaleInit(&j, (ReplaceRedTarget*)t, &s)); break; }
				case 6: { ReplaceGreenScaleJob j; Module1.ReplaceGreenScaleRender(Module1.ReplaceGreenScaleInit(&j, (ReplaceGreenTarget*)t, &s)); break; }
				case 7: { ReplaceBlueScaleJob j; Module1.ReplaceBlueScaleRender(Module1.ReplaceBlueScaleInit(&j, (ReplaceBlueTarget*)t, &s)); break; }
				default: { ReplaceAlphaScaleJob j; Module1.ReplaceAlphaScaleRender(Module1.ReplaceAlphaScaleInit(&j, (ReplaceAlphaTarget*)t, &s)); break; }
			}
		}

		public unsafe override bool NeedUndo(RawLayer *image)
		{
			return(!canUndo(image));
		}

		public override void ExtraUndo()
		{
			clearUndo();
		}


		public void TakeSelection(SelectTool t)
		{
			pictview.CopyAndApply(t.SelectionViewer, null, true);
		}

		public OverlayChangedHandler OverlayChanged
		{
			get{return(changed_);}
			set{changed_=value;}
		}

		public OverlaySelectHandler OverlaySelect
		{
			get{return(select_);}
			set{select_=value;}
		}

		void Cleanup() {}

		/// <summary>
		/// Builds the controls and a fixed-size layout: the picture viewer is a square as tall as
		/// the method list, and the minimum and maximum sizes both equal the final size.
		/// </summary>
		void InitializeComponent(ImageDatabase imageData)
		{
			SuspendLayout();
			pictview=new OverlayViewer(this, "picture", imageData);
			pictview.ResizeMode=ResizeModeList.FreeScale;
			pictview.TabStop=false;
			methodlist=new RadioGroup();
			methodlist.SuspendLayout();
			methodlist.Text="Method:";
			methodlist.Choices=new string[] {
				"Overlay",
				"Underlay",
				"Add",
				"Subtract",
				"Replace",
				"R->A",
				"G->A",
				"B->A",
				"A->A"
			};
			methodlist.SelectedIndex=0;
			methodlist.Name="methodlist";
			methodlist.RowCount=4;
			methodlist.TabIndex=0;
			methodlist.TabStop=true;
			methodlist.ResumeLayout();
			methodlist.SelectedChanged+=new EventHandler(methodlist_SelectedChanged);
			selectbutton=new Button();
			selectbutton.Font=MyStyle.BigButtonFont;
			selectbutton.Name="selectbutton";
			selectbutton.Text="Select";
			selectbutton.BackColor=SystemColors.GradientInactiveCaption;
			selectbutton.Click+=new EventHandler(selectbutton_Click);
			selectbutton.TabIndex=1;
			pickbutton=new Button();
			pickbutton.Font=MyStyle.BigButtonFont;
			pickbutton.Name="pickbutton";
			pickbutton.Text="Pick...";
			pickbutton.BackColor=SystemColors.GradientInactiveCaption;
			pickbutton.Click+=new EventHandler(pickbutton_Click);
			pickbutton.TabIndex=2;
			placebutton=new Button();
			placebutton.Font=MyStyle.BigButtonFont;
			placebutton.Name="placebutton";
			placebutton.Text="Place";
			placebutton.BackColor=SystemColors.GradientInactiveCaption;
			placebutton.Click+=new EventHandler(placebutton_Click);
			placebutton.TabIndex=3;
			pressurescroll=new ValueControl();
			pressurescroll.Resolution=1.0f;
			pressurescroll.Minimum=1.0f;
			pressurescroll.Maximum=100.0f;
			pressurescroll.Name="pressurescroll";
			pressurescroll.Text="Pressure:";
			pressurescroll.TabIndex=5;
			pressurescroll.Accelerate=true;
			pressurescroll.Percent=true;
			pressurescroll.Value=100.0f;
			pressurescroll.ValueChanged+=new EventHandler(pressurescroll_ValueChanged);
			xstretchscroll=new ValueControl();
			xstretchscroll.Resolution=0.05f;
			xstretchscroll.Minimum=0.1f;
			xstretchscroll.Maximum=10.0f;
			xstretchscroll.Name="xstretchscroll";
			xstretchscroll.Text="X Stretch:";
			xstretchscroll.TabIndex=6;
			xstretchscroll.Value=1.0f;
			xstretchscroll.Accelerate=true;
			xstretchscroll.ValueChanged+=new EventHandler(xstretchscroll_ValueChanged);
			ystretchscroll=new ValueControl();
			ystretchscroll.Resolution=0.05f;
			ystretchscroll.Minimum=0.1f;
			ystretchscroll.Maximum=10.0f;
			ystretchscroll.Name="ystretchscroll";
			ystretchscroll.Text="Y Stretch:";
			ystretchscroll.TabIndex=7;
			ystretchscroll.Value=1.0f;
			ystretchscroll.Accelerate=true;
			ystretchscroll.ValueChanged+=new EventHandler(ystretchscroll_ValueChanged);
			stayinsidecheck=new CheckBox();
			stayinsidecheck.AutoSize=true;
			stayinsidecheck.Name="stayinsidecheck";
			stayinsidecheck.Text="Stay Inside";
			stayinsidecheck.BackColor=SystemColors.Info;
			stayinsidecheck.Font=MyStyle.ListFont;
			stayinsidecheck.TabIndex=4;
			stayinsidecheck.TabStop=true;
			stayinsidecheck.Checked=false;

			Name="OverlayTool";
			Text="Overlay Tool";
			Controls.Add(ystretchscroll);
			Controls.Add(xstretchscroll);
			Controls.Add(pressurescroll);			
			Controls.Add(methodlist);
			Controls.Add(pictview);
			Controls.Add(selectbutton);
			Controls.Add(placebutton);
			Controls.Add(pickbutton);
			Controls.Add(stayinsidecheck);
			Closed+=new ClosedEventHandler(OverlayTool_Closed);

			methodlist.Size=methodlist.GetPreferredSize(Size.Empty);

			pictview.Size=new Size(methodlist.Height, methodlist.Height);

			Size sliderarea=new Size(pictview.Width+methodlist.Width+8, 0);

			pressurescroll.Size=pressurescroll.GetPreferredSize(sliderarea);

			xstretchscroll.Size=pressurescroll.GetPreferredSize(sliderarea);

			ystretchscroll.Size=pressurescroll.GetPreferredSize(sliderarea);

			selectbutton.Size=selectbutton.GetPreferredSize(Size.Empty);

			pickbutton.Size=pickbutton.GetPreferredSize(Size.Empty);

			placebutton.Size=placebutton.GetPreferredSize(Size.Empty);

			stayinsidecheck.Size=stayinsidecheck.GetPreferredSize(Size.Empty);

			pictview.Location=new Point(8, 8);

			methodlist.Location=new Point(8+pictview.Right, 8);

			selectbutton.Location=new Point(8, 8+pictview.Bottom);
			
			pickbutton.Location=new Point(8+selectbutton.Right, selectbutton.Top);

			placebutton.Location=new Point(8+pickbutton.Right, pickbutton.Top);

			stayinsidecheck.Location=new Point(8+placebutton.Right, pickbutton.Top);

			pressurescroll.Location=new Point(8, 8+pickbutton.Bottom);

			xstretchscroll.Location=new Point(8, 8+pressurescroll.Bottom);

			ystretchscroll.Location=new Point(8, 8+xstretchscroll.Bottom);

			Size=new Size(8+ystretchscroll.Right, 8+ystretchscroll.Bottom);
			MinimumSize=Size;
			MaximumSize=Size;

			ResumeLayout();
		}

		void OverlayTool_Closed(FocusableControl c)
		{
			clearUndo();
		}

		void selectbutton_Click(object sender, EventArgs e)
		{
			if(select_!=null)
				select_(this);
		}

		void pickbutton_Click(object sender, EventArgs e)
		{
			OpenFileDialog d=new OpenFileDialog();
			d.Filter=ImageFile.GetFileNameFilter();
			d.Multiselect=false;
			d.CheckFileExists=true;
			d.InitialDirectory=ImageViewer.WorkingDirectory;

			if(d.ShowDialog()==DialogResult.OK && d.FileNames.Length>0)
			{
				string path=d.FileNames[0];
				int i;
				int stopat=-1;
				// Finds the last slash or backslash; the part before it becomes the working
				// directory, and a bare name leaves it unchanged.
				for(i=0;i<path.Length;++i)
				{
					if(path[i]=='/' || path[i]=='\\')
						stopat=i;
				}
				if(stopat!=-1)
					ImageViewer.WorkingDirectory=path.Substring(0, stopat);
				pictview.loadFile(path, true);
			}
			d.Dispose();

			// Raised whether or not a file was chosen.
			if(changed_!=null)
				changed_(lastview_, this);
		}

		void placebutton_Click(object sender, EventArgs e)
		{
			// With the undo cleared, the next left press starts a new placement at the pointer.
			clearUndo();
		}

		void methodlist_SelectedChanged(object sender, System.EventArgs e)
		{
			if(changed_!=null)
				changed_(lastview_, this);
		}

		void pressurescroll_ValueChanged(object sender, System.EventArgs e)
		{
			if(changed_!=null)
				changed_(lastview_, this);
		}

		void xstretchscroll_ValueChanged(object sender, System.EventArgs e)
		{
			if(changed_!=null)
				changed_(lastview_, this);
		}

		void ystretchscroll_ValueChanged(object sender, System.EventArgs e)
		{
			if(changed_!=null)
				changed_(lastview_, this);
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
