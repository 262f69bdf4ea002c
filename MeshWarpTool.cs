/*
 * Lets the user place control points on one image viewer and warps that image so each point's
 * source position moves to its destination position. The parallel arrays anchors_ (source) and
 * dests_ (destination) always share a length and indexes, and curanchor_ picks the point shown in
 * the text boxes. Every edit runs the same sequence: change the points, ComputeMesh, UpdateText,
 * then the changed_ handler. ComputeMesh joins destination points into non-crossing lines. perform
 * fits a transform to each line and maps every output pixel back through ReverseWarp to a
 * quarter-pixel source position, which it samples bilinearly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace light{

internal class MeshWarpTool : MouseTool, ImageTransform
  {
    protected static SolidBrush whitebrush_ = new SolidBrush( Color.White ) ;
    protected static SolidBrush blackbrush_ = new SolidBrush( Color.Black ) ;
    protected static SolidBrush bluebrush_ = new SolidBrush( Color.Blue ) ;
    protected static SolidBrush greenbrush_ = new SolidBrush( Color.Lime ) ;
    protected static Pen redpen_ = new Pen( new SolidBrush( Color.Red ), 2.0f ) ;

    protected System.Windows.Forms.Label xlabel ;
    protected System.Windows.Forms.Label ylabel ;
    protected System.Windows.Forms.Label oldlabel ;
    protected System.Windows.Forms.Label newlabel ;
    protected SmartTextBox oldxtext ;
    protected SmartTextBox oldytext ;
    protected SmartTextBox newxtext ;
    protected SmartTextBox newytext ;
    protected System.Windows.Forms.Button prevbutton ;
    protected System.Windows.Forms.Button nextbutton ;
    protected System.Windows.Forms.Button deletebutton ;
    protected RadioGroup modegroup ;
    protected System.Windows.Forms.Button resetbutton ;
    protected System.Windows.Forms.Button rectangulatebutton ;
    protected System.Windows.Forms.Button circulatebutton ;
    protected System.Windows.Forms.Button warpbutton ;

    protected Graphics graph ;

    /// <summary>
    /// The viewer the current points belong to; StartDraw clears all points whenever a different
    /// viewer is clicked.
    /// </summary>
    protected ImageViewer lastview_ ;
    /// <summary>
    /// Index into anchors_ and dests_; every reader checks its range first, since it can be left at
    /// 0 when there are no points.
    /// </summary>
    protected int curanchor_ ;
    protected PointF[] anchors_ ;
    protected PointF[] dests_ ;

    public MeshWarpTool( Control parent, string name ) : base( parent, name )
      {
	graph = null ;

	lastview_ = null ;
	anchors_ = new PointF[ 0 ] ;
	dests_ = new PointF[ 0 ] ;

	changed_ = null ;

	InitializeComponent() ;
      }

    public override string GetFormTitle()
      { return "Mesh Warp Tool" ; }

    public override Cursor GetCursor()
      { return Turds.instance_.MeshWarp_cur ; }

    public override unsafe int StartDraw( PointF where,
					  MouseButtons button,
					  RawLayer *image,
					  ImageViewer viewer )
      {
	// Points from another viewer make no sense here, so they are discarded, and the handler is
	// told using the previous viewer, which may be null.
	if( lastview_ != viewer )
	  {
	    anchors_ = new PointF[ 0 ] ;
	    dests_ = new PointF[ 0 ] ;
	    mesh_ = new MeshLine[ 0 ] ;
	    if( changed_ != null )
	      changed_( lastview_, this ) ;
	  }

	// The point arrives already snapped down to quarter pixels, matching ReverseWarp's 4x
	// coordinates: 10.37 gives floor(41.48) = 41, times 0.25 gives 10.25.
	lastview_ = viewer ;

        where.X = (float)Math.Floor( where.X * 4.0f ) * 0.25f ;
        where.Y = (float)Math.Floor( where.Y * 4.0f ) * 0.25f ;
	SizeF scale = viewer.ScalingFactors ;

	SetAnchor( where, scale ) ;
	ComputeMesh() ;
	UpdateText() ;

	// Returning MOUSETOOL_REPAINT asks for the drag events that follow.
	return MOUSETOOL_REPAINT ;		// we want all the drag events
      }

    public override unsafe int ContinueDraw( PointF where,
					     MouseButtons button,
					     RawLayer *image,
					     ImageViewer viewer )
      {
	// A drag moves only the point StartDraw picked or created, and only on the same viewer.
	if( lastview_ == viewer )
	  if( curanchor_ >= 0 && curanchor_ < anchors_.Length )
	    {
		where.X = (float)Math.Floor( where.X * 4.0f ) * 0.25f ;
		where.Y = (float)Math.Floor( where.Y * 4.0f ) * 0.25f ;
		// In Source mode (index 0) the anchor and destination move together; in Destination mode
		// only the destination moves.
		if( modegroup.SelectedIndex == 0 )
		  anchors_[ curanchor_ ] = where ;
		dests_[ curanchor_ ] = where ;
		ComputeMesh() ;
		UpdateText() ;
		return MOUSETOOL_REPAINT ;
	    }
	return 0 ;
      }

    public override unsafe void Annotate( BufferedGraphics doublebuf,
					  RawLayer *image,
					  ImageViewer viewer,
					  Rectangle clientrect,
					  RectangleF imagerect )
      {
	// The points of the current display mode are mapped from image to client coordinates as (p -
	// imagerect origin) * (client size / image size) + client origin; with imagerect.X 100, width
	// 200 and client width 400, image X 150 lands 100 pixels right of clientrect.X.
	if( anchors_.Length != 0 && viewer == lastview_ )
	  {
	    const int defaultpointradius = 6 ;
	    const int defaultlineradius = 3 ;

	    PointF[] points ;
	    if( modegroup.SelectedIndex == 0 )
		points = anchors_ ;
	    else points = dests_ ;

	    float scalex, scaley ;
	    scalex = clientrect.Width / imagerect.Width ;
	    scaley = clientrect.Height / imagerect.Height ;

	    // Lines are drawn only in Destination mode because ComputeMesh builds them from dests_; a
	    // line is skipped only when both its ends lie outside the visible image area.
	    if( modegroup.SelectedIndex == 1 )
	      for( int ii = 0; ii < mesh_.Length; ii++ )
		{
		    MeshLine line ;
		    line = mesh_[ ii ] ;

		    if( !imagerect.Contains( points[ line.start_ ] ) &&
			!imagerect.Contains( points[ line.end_ ] ) )
			    continue ;

		    PointF start, end ;
		    start = points[ line.start_ ] ;
		    end = points[ line.end_ ] ;

		    int startx, starty, endx, endy ;

		    startx = (int)((start.X - imagerect.X) * scalex) ;
		    startx += clientrect.X ;

		    starty = (int)((start.Y - imagerect.Y) * scaley) ;
		    starty += clientrect.Y ;

		    endx = (int)((end.X - imagerect.X) * scalex) ;
		    endx += clientrect.X ;

		    endy = (int)((end.Y - imagerect.Y) * scaley) ;
		    endy += clientrect.Y ;

		    doublebuf.Graphics.DrawLine( redpen_,
						 startx, starty, endx, endy ) ;
		}
	    for( int ii = 0; ii < points.Length; ii++ )
	      {
		  PointF cur ;
		  cur = points[ ii ] ;

		  if( !imagerect.Contains( cur ) )
		      continue ;

		  int imagex, imagey ;

		  imagex = (int)((cur.X - imagerect.X) * scalex) ;
		  imagex += clientrect.X ;

		  imagey = (int)((cur.Y - imagerect.Y) * scaley) ;
		  imagey += clientrect.Y ;

		  SolidBrush brush ;
		  if( modegroup.SelectedIndex == 0 )
		      brush = blackbrush_ ;
		  else brush = bluebrush_ ;

		  // Each point is a 13-pixel disc with a 7-pixel centre, and the centre is green for the
		  // current point.
		  doublebuf.Graphics.FillEllipse( brush,
						  imagex - defaultpointradius,
						  imagey - defaultpointradius,
						  defaultpointradius * 2 + 1,
						  defaultpointradius * 2 + 1 ) ;

		  if( ii == curanchor_ )
		      brush = greenbrush_ ;
		  else brush = whitebrush_ ;

		  doublebuf.Graphics.FillEllipse( brush,
						  imagex - defaultlineradius,
						  imagey - defaultlineradius,
						  defaultlineradius * 2 + 1,
						  defaultlineradius * 2 + 1 ) ;
	      }
	  }
      }

    /// <summary>
    /// The handler is called after every change to the points, the selection or the display mode.
    /// </summary>
    public MeshWarpChangedHandler MeshWarpPropertyChanged
      {
	get
	  {
	    return changed_ ;
	  }

	set
	  {
	    changed_ = value ;	    
	  }
      }


    /// <summary>
    /// Builds and lays out the controls in a fixed-size grid. Reset, Rectangulate and Circulate
    /// start disabled, and modegroup_Changed enables them only in Destination mode. The final
    /// UpdateText disables Prev, Next and Delete while no points exist.
    /// </summary>
    protected void InitializeComponent()
      {
	xlabel = new System.Windows.Forms.Label();
	ylabel = new System.Windows.Forms.Label();
	oldlabel = new System.Windows.Forms.Label();
	newlabel = new System.Windows.Forms.Label();
	oldxtext = new SmartTextBox( SmartTextType.SingleFloat );
	oldytext = new SmartTextBox( SmartTextType.SingleFloat );
	newxtext = new SmartTextBox( SmartTextType.SingleFloat );
	newytext = new SmartTextBox( SmartTextType.SingleFloat );
	prevbutton = new System.Windows.Forms.Button();
	nextbutton = new System.Windows.Forms.Button();
	deletebutton = new System.Windows.Forms.Button();
	modegroup = new RadioGroup();
	resetbutton = new System.Windows.Forms.Button();
	rectangulatebutton = new System.Windows.Forms.Button();
	circulatebutton = new System.Windows.Forms.Button();
	warpbutton = new System.Windows.Forms.Button();
	this.SuspendLayout();

	xlabel.Font = MyStyle.LabelFont;
	xlabel.Name = "xlabel";
	xlabel.Text = "X";
	xlabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;

	ylabel.Font = MyStyle.LabelFont;
	ylabel.Name = "ylabel";
	ylabel.Text = "Y";
	ylabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;

	oldlabel.Font = MyStyle.LabelFont;
	oldlabel.Name = "oldlabel";
	oldlabel.Text = "Old Position";

	newlabel.Font = MyStyle.LabelFont;
	newlabel.Name = "newlabel";
	newlabel.Text = "New Position";

	oldxtext.Font = MyStyle.TextFont;
	oldxtext.MaxLength = 100;
	oldxtext.Name = "oldxtext";
	oldxtext.Activate += new EventHandler( oldxtext_Activate );

	oldytext.Font = MyStyle.TextFont;
	oldytext.MaxLength = 100;
	oldytext.Name = "oldytext";
	oldytext.Activate += new EventHandler( oldytext_Activate );

	newxtext.Font = MyStyle.TextFont;
	newxtext.MaxLength = 100;
	newxtext.Name = "newxtext";
	newxtext.Activate += new EventHandler( newxtext_Activate );

	newytext.Font = MyStyle.TextFont;
	newytext.MaxLength = 100;
	newytext.Name = "newytext";
	newytext.Activate += new EventHandler( newytext_Activate );

	prevbutton.Font = MyStyle.SmallButtonFont;
	prevbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	prevbutton.Name = "prevbutton";
	prevbutton.Text = "Prev";
	prevbutton.Click += new System.EventHandler( prevbutton_Click );

	nextbutton.Font = MyStyle.SmallButtonFont;
	nextbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	nextbutton.Name = "nextbutton";
	nextbutton.Text = "Next";
	nextbutton.Click += new System.EventHandler( nextbutton_Click );

	deletebutton.Font = MyStyle.SmallButtonFont;
	deletebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	deletebutton.Name = "deletebutton";
	deletebutton.Text = "Delete";
	deletebutton.Click += new System.EventHandler( deletebutton_Click );

	modegroup.Name = "modegroup";
	modegroup.Text = "Display Mode";
	modegroup.RowCount = 1;
	modegroup.Choices = new string[] {"Source","Destination"};
	modegroup.SelectedChanged += new System.EventHandler( modegroup_Changed );

	resetbutton.Font = MyStyle.SmallButtonFont;
	resetbutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	resetbutton.Name = "resetbutton";
	resetbutton.Text = "Reset";
	resetbutton.Enabled = false;
	resetbutton.Click += new System.EventHandler( resetbutton_Click );

	rectangulatebutton.Font = MyStyle.SmallButtonFont;
	rectangulatebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	rectangulatebutton.Name = "rectangulatebutton";
	rectangulatebutton.Text = "Rectangulate";
	rectangulatebutton.Enabled = false;
	rectangulatebutton.Click += new System.EventHandler( rectangulatebutton_Click );

	circulatebutton.Font = MyStyle.SmallButtonFont;
	circulatebutton.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
	circulatebutton.Name = "circulatebutton";
	circulatebutton.Text = "Circulate";
	circulatebutton.Enabled = false;
	circulatebutton.Click += new System.EventHandler( circulatebutton_Click );

	warpbutton.Font = MyStyle.BigButtonFont;
	warpbutton.BackColor = System.Drawing.SystemColors.HotTrack;
	warpbutton.ForeColor = System.Drawing.SystemColors.HighlightText;
	warpbutton.Name = "warpbutton";
	warpbutton.Text = "Perform Warp";
	warpbutton.Click += new System.EventHandler( warpbutton_Click );

	this.Closed += new FocusableControl.ClosedEventHandler( MeshWarpTool_Closed );
	this.Resize += new EventHandler( MeshWarpTool_Resize );
	this.Paint += new PaintEventHandler( MeshWarpTool_Paint );

	this.BackColor = System.Drawing.SystemColors.Control;
	this.Controls.Add( xlabel );
	this.Controls.Add( ylabel );
	this.Controls.Add( oldlabel );
	this.Controls.Add( newlabel );
	this.Controls.Add( oldxtext );
	this.Controls.Add( oldytext );
	this.Controls.Add( newxtext );
	this.Controls.Add( newytext );
	this.Controls.Add( prevbutton );
	this.Controls.Add( nextbutton );
	this.Controls.Add( deletebutton );
	this.Controls.Add( modegroup );
	this.Controls.Add( resetbutton );
	this.Controls.Add( rectangulatebutton );
	this.Controls.Add( circulatebutton );
	this.Controls.Add( warpbutton );
	this.Name = "MeshWarpTool";

	xlabel.Size = xlabel.GetPreferredSize( Size.Empty );
	ylabel.Size = ylabel.GetPreferredSize( Size.Empty );
	oldlabel.Size = oldlabel.GetPreferredSize( Size.Empty );
	newlabel.Size = newlabel.GetPreferredSize( Size.Empty );
	oldxtext.Size = oldxtext.GetPreferredSize( Size.Empty );
	oldytext.Size = oldytext.GetPreferredSize( Size.Empty );
	newxtext.Size = newxtext.GetPreferredSize( Size.Empty );
	newytext.Size = newytext.GetPreferredSize( Size.Empty );
	prevbutton.Size = prevbutton.GetPreferredSize( Size.Empty );
	nextbutton.Size = nextbutton.GetPreferredSize( Size.Empty );
	deletebutton.Size = deletebutton.GetPreferredSize( Size.Empty );
	modegroup.Size = modegroup.GetPreferredSize( Size.Empty );
	resetbutton.Size = resetbutton.GetPreferredSize( Size.Empty );
	rectangulatebutton.Size = rectangulatebutton.GetPreferredSize( Size.Empty );
	circulatebutton.Size = circulatebutton.GetPreferredSize( Size.Empty );
	warpbutton.Size = warpbutton.GetPreferredSize( Size.Empty );

	oldlabel.Width = newlabel.Width;
	xlabel.Width = 100;
	ylabel.Width = 100;
	oldxtext.Width = 100;
	oldytext.Width = 100;
	newxtext.Width = 100;
	newytext.Width = 100;
	prevbutton.Width = nextbutton.Width;

	prevbutton.Height = oldytext.Height;
	nextbutton.Height = oldytext.Height;
	deletebutton.Height = newytext.Height;
	oldlabel.Height = oldxtext.Height;
	newlabel.Height = newxtext.Height;

	xlabel.Location = new System.Drawing.Point( oldlabel.Width + 16, 8 );
	ylabel.Location = new System.Drawing.Point( xlabel.Right + 8, xlabel.Top );
	oldlabel.Location = new System.Drawing.Point( 8, xlabel.Bottom + 8 );
	oldxtext.Location = new System.Drawing.Point( oldlabel.Right + 8, oldlabel.Top );
	oldytext.Location = new System.Drawing.Point( oldxtext.Right + 8, oldxtext.Top );

	nextbutton.Location = new System.Drawing.Point( oldytext.Right + 8, oldytext.Top );
	prevbutton.Location = new System.Drawing.Point( nextbutton.Left, ylabel.Bottom - prevbutton.Height );

	newlabel.Location = new System.Drawing.Point( 8, oldxtext.Bottom + 8 );
	newxtext.Location = new System.Drawing.Point( newlabel.Right + 8, newlabel.Top );
	newytext.Location = new System.Drawing.Point( newxtext.Right + 8, newxtext.Top );
	deletebutton.Location = new System.Drawing.Point( newytext.Right + 8, newytext.Top );

	modegroup.Width = deletebutton.Right - newlabel.Left;
	modegroup.Location = new System.Drawing.Point( 8, newlabel.Bottom + 8 );

	resetbutton.Width = (modegroup.Width - 16) / 3;
	resetbutton.Location = new System.Drawing.Point( 8, modegroup.Bottom + 8 );

	rectangulatebutton.Width = resetbutton.Width;
	rectangulatebutton.Location = new System.Drawing.Point( resetbutton.Right + 8, resetbutton.Top );

	circulatebutton.Width = resetbutton.Width;
	circulatebutton.Location = new System.Drawing.Point( rectangulatebutton.Right + 8, rectangulatebutton.Top );

	warpbutton.Width = modegroup.Width;
	warpbutton.Location = new System.Drawing.Point( 8, circulatebutton.Bottom + 8 );

	Size = new System.Drawing.Size( warpbutton.Right + 8, warpbutton.Bottom + 8 );
	MinimumSize = Size;
	MaximumSize = Size;

	UpdateText() ;
	this.ResumeLayout(false);
	this.PerformLayout();
      }

    /// <summary>
    /// Closing clears every point and notifies the handler with the old viewer before that viewer
    /// is forgotten.
    /// </summary>
    protected void MeshWarpTool_Closed( FocusableControl c )
      {
	anchors_ = new PointF[ 0 ] ;
	dests_ = new PointF[ 0 ] ;
	mesh_ = new MeshLine[ 0 ] ;
	if( changed_ != null )
	    changed_( lastview_, this ) ;
	lastview_ = null ;
      }

    /// <summary>
    /// Drops the cached Graphics so that DoPaint creates a new one for the new size.
    /// </summary>
    protected void MeshWarpTool_Resize( Object sender, EventArgs e )
      {
	if( graph != null )
	  {
	    graph.Dispose() ;
	    graph = null ;
	  }
      }

    protected void MeshWarpTool_Paint( Object sender, PaintEventArgs e )
      {
	DoPaint() ;
      }

    protected void prevbutton_Click( Object sender, EventArgs e )
      {
	int numpoints = anchors_.Length ;
	if( numpoints != 0 )
	  {
	    // numpoints is added first so the result never goes negative: with 3 points, index 0 wraps
	    // to (3 + 0 - 1) % 3 = 2.
	    curanchor_ = (numpoints + curanchor_ - 1) % numpoints ;
	    UpdateText() ;
	    if( changed_ != null )
		changed_( lastview_, this ) ;
	  }
      }

    protected void nextbutton_Click( Object sender, EventArgs e )
      {
	int numpoints = anchors_.Length ;
	if( numpoints != 0 )
	  {
	    curanchor_ = (curanchor_ + 1) % numpoints ;
	    UpdateText() ;
	    if( changed_ != null )
		changed_( lastview_, this ) ;
	  }
      }

    /// <summary>
    /// Removes the current point by copying the last point into its slot and shrinking both arrays
    /// by one, so curanchor_ then selects the moved point. When the last point itself is deleted,
    /// the selection steps back one. Deleting the only point leaves curanchor_ at 0 with empty
    /// arrays, and UpdateText then clears the boxes.
    /// </summary>
    protected void deletebutton_Click( Object sender, EventArgs e )
      {
	PointF[] anchors = anchors_ ;
	PointF[] dests ;
	int numpoints = anchors.Length ;
	int index = curanchor_ ;
	if( index >= 0 && index < numpoints && lastview_ != null )
	  {
	    int last = numpoints - 1 ;
	    if( index != last )
	      {
		anchors[ index ] = anchors[ last ] ;
		dests = dests_ ;
		dests[ curanchor_ ] = dests[ last ] ;
	      }
	    // swap last one into it
	    else
	      if( index > 0 )
		  curanchor_ = index - 1 ;

	    Array.Resize<PointF>( ref anchors_, last ) ;
	    Array.Resize<PointF>( ref dests_, last ) ;

	    ComputeMesh() ;
	    UpdateText() ;

	    if( changed_ != null )
		changed_( lastview_, this ) ;
	  }
      }

    protected void modegroup_Changed( Object sender, EventArgs e )
      {
	// The reshaping buttons only change dests_, so they are offered only while destinations are
	// being shown.
	bool undoable = modegroup.SelectedIndex == 1 ;
	resetbutton.Enabled = undoable ;
	rectangulatebutton.Enabled = undoable ;
	circulatebutton.Enabled = undoable ;

	if( changed_ != null )
	    changed_( lastview_, this ) ;
      }

    /// <summary>
    /// Copies every anchor into its destination, undoing all destination edits.
    /// </summary>
    protected void resetbutton_Click( Object sender, EventArgs e )
      {
	PointF[] anchors = anchors_ ;
	int ii, numpoints = anchors.Length ;
	if( numpoints != 0 )
	  {
	    for( ii = 0; ii < anchors.Length; ii++ )
		dests_[ ii ] = anchors[ ii ] ;

	    ComputeMesh() ;
	    UpdateText() ;

	    if( changed_ != null )
		changed_( lastview_, this ) ;
	  }
      }

    /// <summary>
    /// Moves each destination onto an edge of the bounding box of all destinations. The box's two
    /// diagonals split it into four triangles, and each point goes to the edge of the triangle it
    /// falls in. In a 0..10 box, (2,5) lies above the main diagonal (5 &gt; 2) but not below the
    /// other (5 &lt;= 10 - 2), so X becomes 0.
    /// </summary>
    protected void rectangulatebutton_Click( Object sender, EventArgs e )
      {
	PointF[] points = dests_ ;
	int ii, numpoints = points.Length ;
	if( numpoints > 1 )
	  {
	    PointF temp = points[ 0 ] ;
	    float minx = temp.X, maxx = temp.X ;
	    float miny = temp.Y, maxy = temp.Y ;
	    for( ii = 1; ii < numpoints; ii++ )
	      {
		temp = points[ ii ] ;
		if( temp.X < minx )
		    minx = temp.X ;
		if( temp.X > maxx )
		    maxx = temp.X ;
		if( temp.Y < miny )
		    miny = temp.Y ;
		if( temp.Y > maxy )
		    maxy = temp.Y ;
	      }
	    float slope = (maxy - miny) / (maxx - minx) ;

	    // The maxx > minx test skips the whole pass when all points share one X, where slope would
	    // be a division by zero.
	    for( ii = 0; ii < numpoints && maxx > minx; ii++ )
	      {
		temp = points[ ii ] ;
		if( temp.Y > (temp.X - minx) * slope + miny )
		  {
		    if( temp.Y > maxy - (temp.X - minx) * slope )
			dests_[ ii ].Y = maxy ;
		    else dests_[ ii ].X = minx ;
		  }
		else
		  {
		    if( temp.Y > maxy - (temp.X - minx) * slope )
			dests_[ ii ].X = maxx ;
		    else dests_[ ii ].Y = miny ;
		  }
	      }

	    ComputeMesh() ;
	    UpdateText() ;

	    if( changed_ != null )
		changed_( lastview_, this ) ;
	  }
      }

    /// <summary>
    /// Moves each destination along its ray from the centroid to the mean distance from the
    /// centroid. For (0,0), (4,0) and (2,6), the centroid is (2,2) and the radii are 2.83, 2.83 and
    /// 4, so each point is placed 3.22 from the centroid. A point exactly on the centroid has no
    /// direction and stays where it is.
    /// </summary>
    protected void circulatebutton_Click( Object sender, EventArgs e )
      {
	PointF[] points = dests_ ;
	int ii, numpoints = points.Length ;
	if( numpoints > 1 )
	  {
	    PointF temp = points[ 0 ] ;
	    float avgx = temp.X ;
	    float avgy = temp.Y ;
	    for( ii = 1; ii < numpoints; ii++ )
	      {
		temp = points[ ii ] ;
		avgx += temp.X ;
		avgy += temp.Y ;
	      }
	    float count = numpoints ;
	    avgx /= count ;
	    avgy /= count ;

	    temp = points[ 0 ] ;
	    float xx = temp.X - avgx ;
	    float yy = temp.Y - avgy ;
	    float avgrad = (float)Math.Sqrt( yy * yy + xx * xx ) ;
	    for( ii = 1; ii < numpoints; ii++ )
	      {
		temp = points[ ii ] ;
		xx = temp.X - avgx ;
		yy = temp.Y - avgy ;
		avgrad += (float)Math.Sqrt( yy * yy + xx * xx ) ;
	      }
	    avgrad /= count ;

	    for( ii = 0; ii < numpoints; ii++ )
	      {
		temp = points[ ii ] ;
		xx = temp.X - avgx ;
		yy = temp.Y - avgy ;
		float rad = (float)Math.Sqrt( yy * yy + xx * xx ) ;
		if( rad == 0.0f )
		    continue ;
		dests_[ ii ].X = avgrad * xx / rad + avgx ;
		dests_[ ii ].Y = avgrad * yy / rad + avgy ;
	      }

	    ComputeMesh() ;
	    UpdateText() ;

	    if( changed_ != null )
		changed_( lastview_, this ) ;
	  }
      }

    /// <summary>
    /// Hands this tool to the last viewer as its image transform, provided at least one point
    /// exists.
    /// </summary>
    protected void warpbutton_Click( Object sender, EventArgs e )
      {
	if( anchors_.Length > 0 )
	  {
	    ImageViewer viewer = lastview_ ;
	    if( viewer != null )
		viewer.Apply( this, true ) ;
	  }
      }

    /// <summary>
    /// Each box changes one coordinate of the current point. The mesh, the text and the handler are
    /// refreshed even when no point is selected.
    /// </summary>
    protected void oldxtext_Activate( Object sender, EventArgs e )
      {
	if( curanchor_ >= 0 && curanchor_ < anchors_.Length )
	    anchors_[ curanchor_ ].X = oldxtext.getFloatValue() ;
	ComputeMesh() ;
	UpdateText() ;
	if( changed_ != null )
	    changed_( lastview_, this ) ;
      }
    protected void oldytext_Activate( Object sender, EventArgs e )
      {
	if( curanchor_ >= 0 && curanchor_ < anchors_.Length )
	    anchors_[ curanchor_ ].Y = oldytext.getFloatValue() ;
	ComputeMesh() ;
	UpdateText() ;
	if( changed_ != null )
	    changed_( lastview_, this ) ;
      }
    protected void newxtext_Activate( Object sender, EventArgs e )
      {
	if( curanchor_ >= 0 && curanchor_ < anchors_.Length )
	    dests_[ curanchor_ ].X = newxtext.getFloatValue() ;
	ComputeMesh() ;
	UpdateText() ;
	if( changed_ != null )
	    changed_( lastview_, this ) ;
      }
    protected void newytext_Activate( Object sender, EventArgs e )
      {
	if( curanchor_ >= 0 && curanchor_ < anchors_.Length )
	    dests_[ curanchor_ ].Y = newytext.getFloatValue() ;
	ComputeMesh() ;
	UpdateText() ;
	if( changed_ != null )
	    changed_( lastview_, this ) ;
      }

    /// <summary>
    /// Shows the current point's coordinates or blanks all four boxes. Prev, Next and Delete are
    /// enabled only while points exist.
    /// </summary>
    protected void UpdateText()
      {
	if( curanchor_ >= 0 && curanchor_ < anchors_.Length )
	  {
	    oldxtext.setFloatValue( anchors_[ curanchor_ ].X ) ;
	    oldytext.setFloatValue( anchors_[ curanchor_ ].Y ) ;
	    newxtext.setFloatValue( dests_[ curanchor_ ].X ) ;
	    newytext.setFloatValue( dests_[ curanchor_ ].Y ) ;
	  }
	else
	  {
	    oldxtext.Text = "" ;
	    oldytext.Text = "" ;
	    newxtext.Text = "" ;
	    newytext.Text = "" ;
	  }

	if( anchors_.Length > 0 )
	  {
	    prevbutton.Enabled = true ;
	    nextbutton.Enabled = true ;
	    deletebutton.Enabled = true ;
	  }
	else
	  {
	    prevbutton.Enabled = false ;
	    nextbutton.Enabled = false ;
	    deletebutton.Enabled = false ;
	  }
      }

    /// <summary>
    /// Finds the point nearest to where, among anchors or destinations according to the display
    /// mode. If that point lies within 15 screen pixels (a squared distance under 225 after scaling
    /// the image deltas by the viewer's scale), it is moved. Otherwise a new point with both its
    /// anchor and destination at where is appended and selected. At scale 2, a point 6 image pixels
    /// away is 12 screen pixels away, 144 &lt; 225, so that point is moved.
    /// </summary>
    protected void SetAnchor( PointF where, SizeF scale )
      {
	if( anchors_.Length == 0 )
	  {
	    anchors_ = new PointF[] { where } ;
	    dests_ = new PointF[] { where } ;
	    curanchor_ = 0 ;
	  }
	else
	  {
	    curanchor_ = 0 ;

	    int index ;
	    index = modegroup.SelectedIndex ;

	    PointF[] anchors ;

	    if( index == 0 )
		anchors = anchors_ ;
	    else anchors = dests_ ;

	    PointF temp = anchors[ 0 ] ;

	    float dx = where.X - temp.X ;
	    float dy = where.Y - temp.Y ;
	    float bestdist = dy * dy + dx * dx ;

	    int length = anchors.Length ;

	    for( int ii = 1; ii < length; ii++ )
	      {
		temp = anchors[ ii ] ;
		dx = where.X - temp.X ;
		dy = where.Y - temp.Y ;
		float dist = dy * dy + dx * dx ;
		if( dist < bestdist )
		  {
		    curanchor_ = ii ;
		    bestdist = dist ;
		  }
	      }

	    temp = anchors[ curanchor_ ] ;
	    dx = (where.X - temp.X) * scale.Width ;
	    dy = (where.Y - temp.Y) * scale.Height ;
	    
	    if( dy * dy + dx * dx < 225 )
	      {
		if( index == 0 )
		    anchors_[ curanchor_ ] = where ;
		dests_[ curanchor_ ] = where ;
	      }
	    else
	      {
		int newlength = length + 1 ;

		Array.Resize<PointF>( ref anchors_, newlength ) ;
		Array.Resize<PointF>( ref dests_, newlength ) ;

		curanchor_ = length ;
		anchors_[ length ] = where ;
		dests_[ length ] = where ;
	      }
	  }
      }

    /// <summary>
    /// One mesh line, joining two point indexes. It carries its squared destination length for
    /// sorting and the per-line warp coefficients that PrepareForWarp fills.
    /// </summary>
    protected class MeshLine : IComparable<MeshLine>
      {
	public int start_, end_ ;
	public float len2_ ;

	// for the warping
	public float a_, b_, c_, d_, r_, u_, v_, f_, g_ ;

	public MeshLine( int start, int end, float len2 )
	  {
	    start_ = start ;
	    end_ = end ;
	    len2_ = len2 ;
	  }

	public MeshLine()
	  {
	    start_ = -1 ;
	    end_ = -1 ;
	    len2_ = 0 ;
	  }

	/// <summary>
	/// Orders lines by squared length, shortest first, which is the order ComputeMesh relies on.
	/// </summary>
	public virtual int CompareTo( Object o )
	{
	  return CompareTo( o as MeshLine ) ;
	}

	public virtual int CompareTo( MeshLine m )
	{
	  if( len2_ < m.len2_ )
	      return -1 ;
	  else if( len2_ == m.len2_ )
	      return 0 ;
	  else return 1 ;
	}

	/// <summary>
	/// a_, b_, c_ and d_ define the similarity transform (rotation, scale and shift) x' = a*x + b*y
	/// + c, y' = -b*x + a*y + d that carries the destination segment exactly onto the source
	/// segment. r_ is the destination segment's length and (u_, v_) its unit direction. f_ and g_
	/// are chosen so that u*x + v*y + f gives the distance along the segment from deststart, and
	/// u*y - v*x + g gives the signed distance across it.
	/// </summary>
	public void PrepareForWarp( PointF srcstart, PointF srcend,
				    PointF deststart, PointF destend )
	  {
	    // first compute the offset
	    float dx, dy, alen, mylen2, len2 ;
	    float x1, y1, x2, y2 ;

	    dx = destend.X - deststart.X ;
	    dy = destend.Y - deststart.Y ;

	    x1 = srcend.X - srcstart.X ;
	    y1 = srcend.Y - srcstart.Y ;

	    // len2 is zero only for coincident destination ends, which ComputeMesh never pairs.
	    len2 = dy * dy + dx * dx ;

	    a_ = (y1 * dy + x1 * dx) / len2 ;
	    b_ = (x1 * dy - y1 * dx) / len2 ;
	    c_ = srcstart.X - (a_ * deststart.X + deststart.Y * b_) ;
	    d_ = srcstart.Y - (-b_ * deststart.X + a_ * deststart.Y) ;

	    alen = (float)Math.Sqrt( len2 ) ;
	    r_ = alen ;
	    u_ = dx / alen ;
	    v_ = dy / alen ;
	    f_ = -(u_ * deststart.X + v_ * deststart.Y) ;
	    g_ = -(u_ * deststart.Y - v_ * deststart.X) ;
	  }
      }

    public delegate void MeshWarpChangedHandler( ImageViewer viewer,
						 MeshWarpTool tool ) ;

    protected MeshWarpChangedHandler changed_ ;

    /// <summary>
    /// Indexes into both anchors_ and dests_, with the geometry taken from dests_.
    /// </summary>
    protected MeshLine[] mesh_ ;

    /// <summary>
    /// Creates a line for every pair of distinct destination points, sorts them shortest first, and
    /// greedily keeps each line that CanAdd accepts against the lines already kept. The shortest
    /// line is always kept. Kept lines are compacted into the front of the same array, which is
    /// safe because outindex never passes ii.
    /// </summary>
    protected void ComputeMesh()
      {
	int ii ;
	MeshLine [] lines = null ;

	// n points give n(n-1)/2 pairs, so 4 points give 6.
	int numpairs = (dests_.Length - 1) * dests_.Length / 2 ;

	if( dests_.Length <= 1 )
	    mesh_ = new MeshLine[ 0 ] ;
	else if( dests_.Length == 2 && dests_[ 0 ] != dests_[ 1 ] )
	    mesh_ = new MeshLine[] { new MeshLine( 0, 1, 0.0f ) } ;
	else
	  {
	    // create a list of all the lines
	    lines = new MeshLine[ numpairs ] ;

	    ii = 0 ;

	    for( int first = 0; first < dests_.Length; first++ )
		for( int second = first + 1; second < dests_.Length; second++ )
		  {
		    PointF fp = dests_[ first ] ;
		    PointF sp = dests_[ second ] ;

		    float dx = fp.X - sp.X ;
		    float dy = fp.Y - sp.Y ;
		    if( dx == 0.0f && dy == 0.0f )
			continue ;
		    lines[ ii ] = new MeshLine( first, second,
						dy * dy + dx * dx ) ;
		    ii++ ;
		  }

	    Array.Sort( lines, 0, ii ) ;

	    int count = ii ;
	    int outindex = Math.Min( count, 1 ) ;

	    for( ii = 1; ii < count; ii++ )
	      {
		MeshLine candidate = lines[ ii ] ;
		if( CanAdd( lines, outindex, candidate ) )
		  {
		    lines[ outindex ] = candidate ;
		    outindex++ ;
		  }
	      }
	    if( numpairs != outindex )
		Array.Resize<MeshLine>( ref lines, outindex ) ;

	    mesh_ = lines ;
	  }
      }

    /// <summary>
    /// Compares by position, not by index. A new line is rejected if it meets a kept line at a
    /// shared end at an angle under about 32 degrees (cosine above 0.85), or if it crosses or
    /// nearly touches a kept line that shares no end with it.
    /// </summary>
    protected bool CanAdd( MeshLine[] mesh, int meshlen, MeshLine newline )
      {
	PointF start, end ;
	PointF[] points ;

	points = dests_ ;
	start = points[ newline.start_ ] ;
	end = points[ newline.end_ ] ;

	if( start == end )
	    return false ;

	for( int ii = 0; ii < meshlen; ii++ )
	  {
	    PointF s, e ;
	    MeshLine line ;

	    line = mesh[ ii ] ;
	    points = dests_ ;
	    s = points[ line.start_ ] ;
	    e = points[ line.end_ ] ;

	    if( s == start )
	      {
		if( SharpAngle( s, e, end ) )
		    return false ;
	      }
	    else if( e == start )
	      {
		if( SharpAngle( e, s, end ) )
		    return false ;
	      }
	    else if( s == end )
	      {
		if( SharpAngle( s, e, start ) )
		    return false ;
	      }
	    else if( e == end )
	      {
		if( SharpAngle( e, s, start ) )
		    return false ;
	      }
	    else if( LinesCross( s, e, start, end ) )
		return false ;
	  }

	return true ;
      }

    /// <summary>
    /// True when the angle at start between the two rays has a cosine above 0.85, which is less
    /// than about 32 degrees.
    /// </summary>
    protected static bool SharpAngle( PointF start, PointF end1, PointF end2 )
      {
	float dx = end1.X - start.X ;
	float dy = end1.Y - start.Y ;
	float dx2 = end2.X - start.X ;
	float dy2 = end2.Y - start.Y ;

	float dot = dy2 * dy + dx2 * dx ;

	float len1 = (float)Math.Sqrt( dy * dy + dx * dx ) ;
	float len2 = (float)Math.Sqrt( dy2 * dy2 + dx2 * dx2 ) ;

	return dot > (len1 * len2 * 0.85f) ;
      }

    // basically we detect if a pair of vectors are intersecting

    protected static bool LinesCross( PointF s1, PointF e1, PointF s2, PointF e2 )
      {
	// Each pass rotates and scales so the first segment runs from (0,0) to (1,0). It then reports
	// a crossing if the second segment passes within 0.05 of either end, or crosses the axis
	// between 0 and 1 within that tolerance. The two segments then swap roles for one more pass. A
	// zero-length first segment skips the loop and counts as crossing.
	int times ;
	float dx, dy, len2, ux, uy, ox, oy, sx, sy, ex, ey, pp, len, d, ix, iy ;
	PointF temp ;

	times = 0 ;

	dx = e1.X - s1.X ;
	dy = e1.Y - s1.Y ;

	len2 = dy * dy + dx * dx ;

	while( len2 != 0 )
	  {
	      // map the first line onto the segment from (0,0) to (1,0)
	      ux = dx / len2 ;
	      uy = dy / len2 ;
	      ox = -(s1.X * ux + s1.Y * uy) ;
	      oy = -(s1.Y * ux - s1.X * uy) ;

	      sx = s2.X * ux + s2.Y * uy + ox ;
	      sy = s2.Y * ux - s2.X * uy + oy ;
	      ex = e2.X * ux + e2.Y * uy + ox ;
	      ey = e2.Y * ux - e2.X * uy + oy ;

	      dx = ex - sx ;
	      dy = ey - sy ;

	      pp = sy * dy ;

	      len = dy * dy + dx * dx ;

	      // closest approach to the origin
	      d = -((sx * dx + pp) / len) ;
	      if( d < 0 )
		  d = 0 ;
	      else if( d > 1 )
		  d = 1 ;
	      ix = d * dx + sx ;
	      iy = d * dy + sy ;

	      if( iy * iy + ix * ix < 0.0025f )
		  return true ;

	      // closest approach to (1,0)
	      d = -(((sx - 1.0f) * dx + pp) / len) ;
	      if( d < 0 )
		  d = 0 ;
	      else if( d > 1 )
		  d = 1 ;
	      ix = d * dx + sx ;
	      iy = d * dy + sy ;
	      pp = ix - 1 ;

	      if( pp * pp + iy * iy < 0.0025f )
		  return true ;

	      if( dy == 0.0f )
		  d = -(sx / dx) ;
	      else d = -(sy / dy) ;

	      if( d < 0 )
		  d = 0 ;
	      else if( d > 1 )
		  d = 1 ;
	      ix = d * dx + sx ;
	      iy = d * dy + sy ;

	      if( ix >= 0.0f && ix <= 1.0f && iy * iy < 0.0025f )
		  return true ;

	      times++ ;

	      if( times == 2 )
		  return false ;

	      temp = s1 ;
	      s1 = s2 ;
	      s2 = temp ;
	      temp = e1 ;
	      e1 = e2 ;
	      e2 = temp ;

	      dx = e1.X - s1.X ;
	      dy = e1.Y - s1.Y ;

	      len2 = dy * dy + dx * dx ;
	  }

	return true ;
      }

    protected void DoPaint()
      {
	if( graph == null )
	    graph = CreateGraphics() ;
      }

    protected override void Dispose( bool disposing )
      {
	if( disposing && graph != null )
	    graph.Dispose() ;
	base.Dispose( disposing ) ;
      }

    protected unsafe void ReverseWarp( int *x, int *y )
      {
	// Returns source coordinates in quarter-pixel units, four times pixel units. With no mesh this
	// is the identity times 4, so pixel (3,5) becomes (12,20).
	int length = mesh_.Length ;

	if( length == 0 )
	  {
	    *x = *x << 2 ;
	    *y = *y << 2 ;
	  }
	else
	  {
	    // we're in 4 space land, since we can move 1/4 pixel at a time
	    // so just multiply by 4 after shifting to the center

	    float fx = *x + 0.125f ;
	    float fy = *y + 0.125f ;

	    if( length == 1 )
	    {
	      // easy
	      MeshLine line ;
	      // A single line's similarity transform is applied directly, with no weighting.
	      line = mesh_[ 0 ] ;

	      float tx, ty ;

	      tx = line.b_ * fy + line.a_ * fx + line.c_ ;
	      *x = (int)Math.Floor( tx * 4.0f ) ;

	      ty = -line.b_ * fx + line.a_ * fy + line.d_ ;
	      *y = (int)Math.Floor( ty * 4.0f ) ;
	      return ;
	    }

	    float sumx, sumy, sumw ;

	    sumx = 0 ;
	    sumy = 0 ;
	    sumw = 0 ;

	    for( int ii = 0; ii < length; ii++ )
	      {
		  MeshLine line ;
		  float tx, ty, dist, k, w, ndy, ndx ;

		  line = mesh_[ ii ] ;

		  tx = line.b_ * fy + line.a_ * fx + line.c_ ;
		  ty = -line.b_ * fx + line.a_ * fy + line.d_ ;

		  // dist is the position along the line and ndy the offset across it, so dist^2 + ndy^2 is
		  // the squared distance to the line's start and k^2 + ndy^2 the squared distance to its
		  // end.
		  dist = line.v_ * fy + line.u_ * fx + line.f_ ;

		  ndy = line.u_ * fy - line.v_ * fx + line.g_ ;
		  ndx = line.r_ ;

		  // A pixel exactly on an end of a line would make that line's weight divide by zero, so
		  // that line's mapping is used alone.
		  if( ndy == 0.0f && (dist == 0.0f || dist == ndx) )
		    {
		      *x = (int)Math.Floor( tx * 4.0f ) ;
		      *y = (int)Math.Floor( ty * 4.0f ) ;
		      return ;
		    }

		  k = dist - ndx ;
		  // Lines that are close and long count most. For a line of length 10 and a pixel 5 along
		  // it and on it, w = 10 * (1/25 + 1/25) = 0.8.
		  w = 1.0f / (dist * dist + ndy * ndy) + 1.0f / (k * k + ndy * ndy) ;
		  w = w * ndx ;
		  sumx += w * tx ;
		  sumy += w * ty ;
		  sumw += w ;
	      }
	    *x = (int)Math.Floor(sumx * 4.0f / sumw) ;
	    *y = (int)Math.Floor(sumy * 4.0f / sumw) ;
	  }
      }

    // Each pixel of the result mixes the four source pixels around the quarter-pixel
    // position the mesh maps it back to; pixels mapped outside the image come out clear.
    public virtual unsafe RawLayer *perform( RawLayer *l )
      {
	// A null mesh is treated as empty, so every pixel maps straight back to itself.
	if( mesh_ == null )
	    mesh_ = new MeshLine[ 0 ] ;
	// The coefficients are recomputed from the current anchors and destinations before any pixel
	// is mapped.
	for( int ii = 0; ii < mesh_.Length; ii++ )
	  {
	    MeshLine line = mesh_[ ii ] ;
	    line.PrepareForWarp( anchors_[ line.start_ ], anchors_[ line.end_ ],
				 dests_[ line.start_ ], dests_[ line.end_ ] ) ;
	  }

	int width = l->width_, height = l->height_ ;
	PixelTargetRaw target = new PixelTargetRaw() ;
	Module1.RawTargetResize( &target, (uint)width, (uint)height ) ;
	ushort *q = stackalloc ushort[ 4 ] ;
	for( int yy = 0; yy < height; yy++ )
	    for( int xx = 0; xx < width; xx++ )
	      {
		int sx = xx, sy = yy ;
		ReverseWarp( &sx, &sy ) ;
		// The low two bits are the quarter-pixel fraction: 41 gives pixel 10 with fx 1. The
		// arithmetic shift floors negatives, so -1 becomes -1 and is treated as outside the image.
		int fx = sx & 3, fy = sy & 3 ;
		sx >>= 2 ;
		sy >>= 2 ;
		if( sx < 0 || sy < 0 || sx >= width || sy >= height )
		    Module1.RawTargetWritePixel( &target, 0, 0, 0, 0 ) ;
		else
		  {
		    // A pixel is 4 ushort channels, so the pixel to the right is 4 ushorts on and the row
		    // below is width*4 ushorts on. At the right or bottom edge the neighbour is replaced
		    // by the pixel itself.
		    ushort *a = (ushort *)(l->target_ + (sy * width + sx)) ;
		    ushort *b = sx + 1 < width ? a + 4 : a ;
		    int down = sy + 1 < height ? width * 4 : 0 ;
		    // The four weights sum to 16, so the >> 4 divides by 16; with fx 1 and fy 0 the result
		    // is (3a + b) / 4.
		    for( int cc = 0; cc < 4; cc++ )
			q[ cc ] = (ushort)(((a[ cc ] * (4 - fx) + b[ cc ] * fx) * (4 - fy) + (a[ cc + down ] * (4 - fx) + b[ cc + down ] * fx) * fy) >> 4) ;
		    Module1.RawTargetWritePixel( &target, q[ 0 ], q[ 1 ], q[ 2 ], q[ 3 ] ) ;
		  }
	      }
	// The new pixels replace the layer's contents, and the same layer pointer is returned.
	Module1.RawTargetMoveToLayer( &target, l ) ;
	return l ;
      }

  }
}
