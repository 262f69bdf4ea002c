/*
 * Draws a function as a line graph, mapping MinimumX..MaximumX and MinimumY..MaximumY onto the
 * client area less a 5-pixel margin. The window graphics, off-screen buffer, brush and pens are
 * built lazily on Paint. They are dropped on Resize, so the next Paint rebuilds them at the new
 * size, and released on Dispose. Each redraw fills the buffer first and then copies it to the
 * screen with a single Render.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace light {
class Graph : UserControl {
    private Graphics graph_;
    private BufferedGraphics doublebuf_;
    private SolidBrush bgbrush_;
    private Pen linepen_;
    private Pen axispen_;

    float minx_,maxx_,miny_,maxy_;
    GraphFunction func_;

    public Graph()
    {
        try {
        InitializeComponent();
        graph_ = null;
        doublebuf_ = null;
        linepen_ = null;
        bgbrush_ = null;
        miny_ = 0;
        minx_ = 0;
        maxy_ = 1;
        maxx_ = 1;
        } catch {
            Dispose(true);
            throw;
        }
    }

    public float MinimumX {
        get { return minx_; }
        set { minx_=value; }
    }

    public float MaximumX {
        get { return maxx_; }
        set { maxx_=value; }
    }

    public float MinimumY {
        get { return miny_; }
        set { miny_=value; }
    }

    public float MaximumY {
        get { return maxy_; }
        set { maxy_=value; }
    }

    /// <summary>
    /// Setting a function redraws straight away, but only if a Paint has already built the buffer
    /// and the control is visible and enabled.
    /// </summary>
    public GraphFunction Function {
        get { return func_; }
        set { func_=value; DoPaint(); }
    }
 
    protected void InitializeComponent() {

      this.SuspendLayout();
      this.BackColor = System.Drawing.SystemColors.HighlightText;
      this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.ForeColor = System.Drawing.SystemColors.ControlText;
      this.Name = "Graph";
      this.Size = new System.Drawing.Size(254, 254);
      this.Resize += new EventHandler(Graph_Resize);
      this.Paint += new PaintEventHandler(Graph_Paint);
      this.ResumeLayout(false);
    }

    protected void InitGraphics() {
        if(graph_==null) {
            graph_ = this.CreateGraphics();
            Rectangle r = this.DisplayRectangle;
            doublebuf_ = BufferedGraphicsManager.Current.Allocate(graph_,r);
            Color b = this.BackColor;
            bgbrush_ = new SolidBrush(b);
            Color c = this.ForeColor;
            linepen_ = new Pen(c,1);
            // The axis pen uses the channel-by-channel average of the back and fore colors, so the
            // axes fall halfway between the background and line colors.
            axispen_ = new Pen(Color.FromArgb(
                (BackColor.R + ForeColor.R)/2,
                (BackColor.G + ForeColor.G)/2,
                (BackColor.B + ForeColor.B)/2),1);
        }
    }

    protected void DeleteGraphics() {
        Graphics graph = graph_;
        if(graph!=null) {
            graph.Dispose();
            graph_ = null;
        }
        BufferedGraphics buf = doublebuf_;
        if(buf!=null) {
            buf.Dispose();
            doublebuf_ = null;
        }
        // The brush and both pens are created together, so a non-null brush means all three exist.
        if(bgbrush_!=null) {
            bgbrush_.Dispose();
            linepen_.Dispose();
            axispen_.Dispose();
            bgbrush_ = null;
        }
    }

    protected void DoPaint() {
        if(graph_ != null && doublebuf_ != null && Visible && Enabled) {
            Rectangle r = DisplayRectangle;
            Graphics g = doublebuf_.Graphics;
            g.FillRectangle(bgbrush_,r);
            r.X += 5;
            r.Y += 5;
            r.Width -= 10;
            r.Height -= 10;
            g.DrawLine(axispen_,r.Left-1,r.Top,r.Left-1,r.Bottom+1);
            g.DrawLine(axispen_,r.Left-1,r.Bottom+1,r.Right,r.Bottom+1);
            if(func_!=null) {
                float x1 = r.Left;
                float xMax = r.Right;
                float yTop = r.Top;
                float yBottom = r.Bottom;
                // dx turns pixels into function units, and x0 makes pixel x1 map to minx_. dy is
                // negative because screen y grows downward, and y0 places miny_ at the bottom
                // edge. For example, with a 100-pixel inner width starting at pixel 5 and a range
                // of 0..1, dx is 0.01 and x0 is -0.05, so pixel 5 maps to 0 and pixel 105 maps to
                // 1.
                float dx = (maxx_-minx_)/(xMax-x1);
                float x0 = minx_ - dx*x1;
                float dy = (yTop-yBottom) / (maxy_-miny_);
                float y0 = yBottom - miny_*dy;
                float ox=0;
                float oy=0;
                for(float x=x1;x<=xMax;x+=1)
                {
                    float y = func_.f(x*dx + x0)*dy + y0;
                    // The first column only seeds ox and oy, so each later column draws one
                    // segment back to its neighbour.
                    if(x!=x1) {
                        g.DrawLine(linepen_,ox,oy,x,y);
                    }
                    ox=x;
                    oy=y;
                }
            }
            doublebuf_.Render(graph_);
        }
    }

    protected void Graph_Resize(object sender,EventArgs e) {
        DeleteGraphics();
    }

    protected void Graph_Paint(object sender, PaintEventArgs e) {
        InitGraphics();
        DoPaint();
    }

    protected override void Dispose(bool disposing) {
        if(disposing) {
            try {
                DeleteGraphics();
            } finally {
                base.Dispose(true);
            }
        } else {
            base.Dispose(false);
        }
    }
};

}
