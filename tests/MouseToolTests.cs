/*
 * Exercises the mouse tools (select, line drawing, painting, fill and spot colour) on small grey
 * layers. Each test either calls a tool's StartDraw, ContinueDraw and EndDraw in that order, or
 * feeds mouse events into a viewer that hands them to the global tool. Tool settings live in
 * static state classes shared by all tests, so each test sets the values it needs and puts some of
 * them back afterwards.
 */
using System.Drawing;
using System.Windows.Forms;
using light;
using Xunit;

namespace light.Tests
{
    // A viewer holding a layer of its own, without loading a file.
    unsafe class LayerViewer : ImageViewer
    {
        /// <summary>
        /// raw_ is set after the base constructor has run without a database, then resetCenter
        /// recomputes the view's centre for this layer.
        /// </summary>
        public LayerViewer(Control parent, RawLayer* l) : base(parent, "viewer", null, false) { raw_ = l; resetCenter(); }
        public RawLayer* Layer { get { return raw_; } }
    }

    public unsafe class MouseToolTests
    {
        /// <summary>
        /// The tools and viewers built below read MyStyle.BaseFont and Turds.instance_; each is set
        /// up once and then left in place for later tests.
        /// </summary>
        public MouseToolTests()
        {
            if (MyStyle.BaseFont == null)
                MyStyle.SetBaseFont(SystemFonts.DefaultFont);
            if (Turds.instance_ == null)
                new Turds();
        }

        // w x h layer of one grey level, opaque.
        static RawLayer* Grey(int w, int h, ushort level)
        {
            RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            Module1.RawLayerResize(l, (uint)w, (uint)h);
            for (int i = 0; i < w * h; i++)
                l->target_[i] = new RawLayerPixel { red_ = level, green_ = level, blue_ = level, alpha_ = 65535 };
            return l;
        }

        static void Free(RawLayer* l) { Module1.RawLayerRelease(l); Module1.delete(l); }

        /// <summary>
        /// Row-major index, as in the layer's own storage.
        /// </summary>
        static RawLayerPixel At(RawLayer* l, int x, int y) { return l->target_[y * l->width_ + x]; }

        /// <summary>
        /// The last point goes to both ContinueDraw and EndDraw; with one point the tool sees only
        /// StartDraw and EndDraw at the same spot, which is a click.
        /// </summary>
        static void Drag(MouseTool tool, RawLayer* l, ImageViewer v, params PointF[] path)
        {
            tool.StartDraw(path[0], MouseButtons.Left, l, v);
            for (int i = 1; i < path.Length; i++)
                tool.ContinueDraw(path[i], MouseButtons.Left, l, v);
            tool.EndDraw(path[path.Length - 1], MouseButtons.Left, l, v);
        }

        [Fact]
        public void SelectDragSetsTheViewersRectangleSnappedByTheConstraint()
        {
            RawLayer* l = Grey(40, 30, 0);
            using (var form = new Form())
            using (var tool = new SelectTool(form, "Select Tool", null))
            using (var viewer = new LayerViewer(form, l))
            {
                // With no layer, StartDraw returns 0.
                Assert.Equal(0, tool.StartDraw(new PointF(1, 1), MouseButtons.Left, null, viewer));
                Drag(tool, l, viewer, new PointF(2.3f, 3.2f), new PointF(8.6f, 7.5f));
                // Corners snap to whole pixels: the start (2.3, 3.2) goes to (2, 3) and the end
                // (8.6, 7.5) to (9, 8), giving width 7 and height 5.
                Assert.Equal(new RectangleF(2, 3, 7, 5), viewer.CroppingRectangle);
                Drag(tool, l, viewer, new PointF(50, 50), new PointF(30, 20));      // backwards, clipped to the image
                // The drag runs from (50, 50) back to (30, 20); the rectangle is normalised and
                // its far corner clipped to the 40x30 image, giving (30, 20) to (40, 30).
                Assert.Equal(new RectangleF(30, 20, 10, 10), viewer.CroppingRectangle);
                Drag(tool, l, viewer, new PointF(5, 5));                           // a click selects nothing
                // An empty selection shows as a negative width rather than zero.
                Assert.True(viewer.CroppingRectangle.Width < 0);

                var square = (RadioGroup)tool.Controls["constraingroup"];
                // Index 1 of the constraint group forces a square, so a 12x8 drag ends with equal
                // sides near 10.
                square.SelectedIndex = 1;
                Drag(tool, l, viewer, new PointF(0, 0), new PointF(12, 8));
                RectangleF r = viewer.CroppingRectangle;
                Assert.Equal(r.Width, r.Height);
                Assert.InRange(r.Width, 9, 11);
            }
        }

        /// <summary>
        /// OnMouseDown, OnMouseMove and OnMouseUp are protected on Control, so they are reached by
        /// reflection; the event carries the left button, one click and no wheel delta.
        /// </summary>
        static void Mouse(ImageViewer v, string what, int x, int y)
        {
            typeof(Control).GetMethod(what, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void DrawnLineChangesOnlyItsPathFollowsTheMouseAndUndoes()
        {
            // These statics are read by the DrawingTool built below.
            DrawingToolState.shapegroupindex_ = 1;   // Line
            DrawingToolState.sizescrollvalue_ = 4;
            MouseToolState.pressurescrollvalue_ = 100;
            MouseToolState.normalcolorcolor_ = Color.Black;
            using (var form = new Form())
            using (var viewer = new LayerViewer(form, Grey(40, 40, 65535)))
            using (var tool = new DrawingTool(null, "Drawing Tool"))
            {
                viewer.Size = new Size(40, 40);
                viewer.ResizeMode = ResizeModeList.Zoom100;   // client point = image point
                // The viewer sends its mouse events to GlobalMouseTool only in MouseTool mode;
                // both are static, so the finally block puts them back for other tests.
                ImageViewer.GlobalMouseTool = tool;
                ImageViewer.MouseMode = MouseModeList.MouseTool;
                try
                {
                    Mouse(viewer, "OnMouseDown", 5, 20);
                    // A horizontal black line from (5, 20) to (35, 20) is drawn while the button
                    // is held.
                    Mouse(viewer, "OnMouseMove", 35, 20);
                    Assert.Equal(0, At(viewer.Layer, 30, 20).red_);
                    Mouse(viewer, "OnMouseMove", 5, 35);   // the line moves: its old end is restored
                    Mouse(viewer, "OnMouseUp", 5, 35);
                    // After the move the line runs down from (5, 20) to (5, 35): (5, 30) is black,
                    // (30, 20) on the old line is white again, and (20, 10), never under either
                    // line, is unchanged.
                    Assert.Equal(0, At(viewer.Layer, 5, 30).red_);
                    Assert.Equal(65535, At(viewer.Layer, 30, 20).red_);
                    Assert.Equal(65535, At(viewer.Layer, 20, 10).red_);
                    // One undo removes the whole line.
                    viewer.undo();
                    Assert.Equal(65535, At(viewer.Layer, 5, 30).red_);
                }
                finally
                {
                    ImageViewer.MouseMode = MouseModeList.MouseTransform;
                    ImageViewer.GlobalMouseTool = null;
                    DrawingToolState.shapegroupindex_ = 0;
                }
            }
        }

        [Fact]
        public void EachPaintingMediumPaintsUnderTheStrokeAndWaterDarkensItsRim()
        {
            // Size 20 at full pressure; each medium paints the same three-point stroke along y 20.
            PaintingToolState.sizescrollvalue_ = 20;
            MouseToolState.pressurescrollvalue_ = 100;
            MouseToolState.normalcolorcolor_ = Color.Black;
            for (int medium = 0; medium < 3; medium++)
            {
                PaintingToolState.mediagroupindex_ = medium;
                // A fresh white 80x40 layer for each medium, so results do not mix.
                RawLayer* l = Grey(80, 40, 65535);
                using (var tool = new PaintingTool(null, "Painting Tool"))
                    Drag(tool, l, null, new PointF(10, 20), new PointF(40, 20), new PointF(70, 20));
                // The middle of the stroke must be well darkened, under 30000 of 65535, whatever
                // the medium.
                Assert.True(At(l, 40, 20).red_ < 30000, "medium " + medium);
                // (40, 2) lies 18 pixels from the stroke and must stay white.
                Assert.Equal(65535, At(l, 40, 2).red_);
                if (medium == 1)
                    Assert.True(At(l, 40, 26).red_ < At(l, 40, 20).red_);
                Free(l);
            }
            // The medium is static; 0 is put back for other tests.
            PaintingToolState.mediagroupindex_ = 0;
        }

        [Fact]
        public void FillStopsAtAnEdgeAndAHigherToleranceReachesFurther()
        {
            MouseToolState.pressurescrollvalue_ = 100;
            MouseToolState.normalcolorcolor_ = Color.Black;
            // Both tolerances start the fill in the white region between the band and the wall.
            foreach (float tolerance in new[] { 0.05f, 0.1f })
            {
                // white, a slightly grey band at x 0..4, a black wall at x 15
                RawLayer* l = Grey(30, 10, 65535);
                for (int y = 0; y < 10; y++)
                {
                    for (int x = 0; x < 5; x++)
                        l->target_[y * 30 + x].red_ = 50000;
                    // Column 15 is fully black and walls off the right side.
                    l->target_[y * 30 + 15].red_ = l->target_[y * 30 + 15].green_ = l->target_[y * 30 + 15].blue_ = 0;
                }
                FillToolState.tolerancescrollvalue_ = tolerance;
                using (var tool = new FillTool(null, "Fill Tool"))
                    Assert.Equal(6, tool.StartDraw(new PointF(10.5f, 5.5f), MouseButtons.Left, l, null));
                // Green shows the fill, since the black fill sets it to 0 while unfilled pixels
                // keep 65535: (14, 9) next to the wall is filled, and (16, 0) behind it is not.
                Assert.Equal(0, At(l, 14, 9).green_);
                Assert.Equal(65535, At(l, 16, 0).green_);
                // The grey band is reached at tolerance 0.1 but not at 0.05.
                Assert.Equal(tolerance > 0.05f ? 0 : 65535, At(l, 2, 3).green_);
                Free(l);
            }
            // The tolerance is static and is put back to 0.05.
            FillToolState.tolerancescrollvalue_ = 0.05f;
        }

        [Fact]
        public void SpotColorShiftsThePixelsUnderTheBrushByItsPercentages()
        {
            // Brush size 10; red raised by 50 percent, green lowered by 50 percent, blue left
            // alone.
            SpotColorToolState.sizescrollvalue_ = 10;
            SpotColorToolState.Rscrollvalue_ = 50;
            SpotColorToolState.Gscrollvalue_ = -50;
            SpotColorToolState.Bscrollvalue_ = 0;
            RawLayer* l = Grey(40, 40, 20000);
            using (var tool = new SpotColorTool(null, "Spot Enhance Tool"))
                Drag(tool, l, null, new PointF(10, 10), new PointF(20, 10), new PointF(30, 10));
            // At (20, 10), on the stroke, 20000 becomes 30000 red and 10000 green with blue
            // unchanged; (20, 30), 20 pixels away, is untouched.
            Assert.Equal(new[] { 30000, 10000, 20000 }, new int[] { At(l, 20, 10).red_, At(l, 20, 10).green_, At(l, 20, 10).blue_ });
            Assert.Equal(20000, At(l, 20, 30).red_);
            // Only R and G are reset; B was already 0.
            SpotColorToolState.Rscrollvalue_ = SpotColorToolState.Gscrollvalue_ = 0;
            Free(l);
        }
    }
}
