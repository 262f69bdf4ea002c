/*
 * Runs xUnit checks on the colour sample, colour correction, overlay, mesh warp and deperspective
 * tools. Each test builds layers in memory, drives the tool's drawing or perform methods and reads
 * pixels back. Probe subclasses and reflection reach the tools' protected and private parts. Layer
 * fills each pixel from its coordinates, so a result pixel shows where it came from, and each test
 * frees the layers it builds with Free.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using light;
using Xunit;

namespace light.Tests
{
    // The tools with their protected parts opened for the tests.
    class SampleProbe : ColorSampleTool
    {
        /// <summary>
        /// Built with null parents; the magnifier bitmap and the normal colour are exposed for the
        /// assertions.
        /// </summary>
        public SampleProbe() : base(null, "sample", null) { }
        public Bitmap Mag { get { return magnifyimage; } }
        public Color Normal { get { return normalcolor.SelectedColor; } }
    }

    class MeshProbe : MeshWarpTool
    {
        public MeshProbe() : base(null, "mesh") { }
        /// <summary>
        /// Sets anchors and destinations, then calls ComputeMesh so perform uses a mesh built from
        /// them.
        /// </summary>
        public void Points(PointF[] anchors, PointF[] dests) { anchors_ = anchors; dests_ = dests; ComputeMesh(); }
    }

    class DeperspectProbe : DeperspectTool
    {
        public DeperspectProbe() : base(null, "deperspect") { }
        /// <summary>
        /// Returns the tool's own array, so the tests change its corners in place.
        /// </summary>
        public PointF[] Corners { get { return corners_; } }
        public string Size { set { sizetext.Text = value; } }
    }

    public unsafe class ColorAndWarpToolTests
    {
        public ColorAndWarpToolTests()
        {
            // The tools' controls take their fonts from MyStyle, which needs a base font set
            // first.
            if (MyStyle.BaseFont == null) MyStyle.SetBaseFont(SystemFonts.DefaultFont);
        }

        // A layer whose pixel (x, y) is (x*1000, y*1000, 500, 65535) unless given a fill.
        static RawLayer* Layer(int w, int h, ushort[] fill = null)
        {
            // The raw block is sized to RawLayer and initialised before resizing gives it w * h
            // pixels in rows.
            RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            Module1.RawLayerResize(l, (uint)w, (uint)h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixels are row-major, so (5, 7) in a 40-wide layer is index 285 and, with no
                    // fill, reads 5000, 7000, 500, 65535.
                    ushort* p = (ushort*)(l->target_ + y * w + x);
                    p[0] = fill == null ? (ushort)(x * 1000) : fill[0];
                    p[1] = fill == null ? (ushort)(y * 1000) : fill[1];
                    p[2] = fill == null ? (ushort)500 : fill[2];
                    p[3] = fill == null ? (ushort)65535 : fill[3];
                }
            return l;
        }

        /// <summary>
        /// Releases the pixels before deleting the struct itself.
        /// </summary>
        static void Free(RawLayer* l) { Module1.RawLayerRelease(l); Module1.delete(l); }

        static ushort[] Pix(RawLayer* l, int x, int y)
        {
            RawLayerPixel p = l->target_[y * l->width_ + x];
            return new[] { p.red_, p.green_, p.blue_, p.alpha_ };
        }

        static object Field(object o, Type t, string name)
        {
            // GetField returns null for an unknown name, so a renamed field fails the test with a
            // NullReferenceException.
            return t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void ColorSampleMagnifiesTheSpotAndTakesItsColour()
        {
            // A blue 60 x 60 layer with a red 20 x 20 square from 20 to 39 each way; clicking at
            // 30.5 puts the square's middle under the magnifier.
            RawLayer* l = Layer(60, 60, new ushort[] { 0, 0, 65535, 65535 });
            for (int y = 20; y < 40; y++)
                for (int x = 20; x < 40; x++)
                    l->target_[y * 60 + x] = new RawLayerPixel { red_ = 65535, alpha_ = 65535 };
            using (var tool = new SampleProbe())
            {
                tool.StartDraw(new PointF(30.5f, 30.5f), MouseButtons.Left, l, null);
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), tool.Mag.GetPixel(102, 102).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), tool.Mag.GetPixel(2, 2).ToArgb());
                Assert.Equal(Color.FromArgb(255, 0, 0), tool.Normal);

                // Beyond the image's edge the view shows the background.
                tool.StartDraw(new PointF(0f, 0f), MouseButtons.Left, l, null);
                // At the image's corner, the magnifier's own corner falls outside the image, while
                // its middle shows the blue corner pixel.
                Assert.Equal(SystemColors.Control.ToArgb(), tool.Mag.GetPixel(2, 2).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), tool.Mag.GetPixel(102, 102).ToArgb());
            }
            Free(l);
        }

        [Fact]
        public void ColorCorrectionMapsFromColoursToToColoursAndLeavesFarOnes()
        {
            RawLayer* l = Layer(3, 1);
            // Three pixels near pure red, green and blue; the blue one has alpha 30000 to show
            // that alpha is kept.
            l->target_[0] = new RawLayerPixel { red_ = 60000, green_ = 1000, blue_ = 1000, alpha_ = 65535 };
            l->target_[1] = new RawLayerPixel { red_ = 1000, green_ = 60000, blue_ = 1000, alpha_ = 65535 };
            l->target_[2] = new RawLayerPixel { red_ = 1000, green_ = 1000, blue_ = 60000, alpha_ = 30000 };
            using (var tool = new ColorCorrectTool(null, "cc", null, null))
            {
                // Each row gets two takeValues calls, and the test expects the first to set the
                // from colour and the second the to colour. Row 0 then maps near-red to (60000,
                // 40000, 1000), and row 1 maps near-green to mid grey.
                tool.textRows_[0].takeValues(60000, 1000, 1000, true, false);
                tool.textRows_[0].takeValues(60000, 40000, 1000, false, true);
                tool.textRows_[1].takeValues(1000, 60000, 1000, true, true);
                tool.textRows_[1].takeValues(30000, 30000, 30000, false, true);
                // perform works in place and returns the same layer.
                Assert.True(l == tool.perform(l));
                Assert.Equal(new ushort[] { 60000, 40000, 1000, 65535 }, Pix(l, 0, 0));
                Assert.Equal(new ushort[] { 30000, 30000, 30000, 65535 }, Pix(l, 1, 0));
                ushort[] far = Pix(l, 2, 0);
                // The blue pixel is far from both from colours, so each channel may move only
                // within about 2500 of its value.
                Assert.InRange(far[0], 0, 3500);
                Assert.InRange(far[1], 0, 3500);
                Assert.InRange(far[2], 57500, 62500);
                Assert.Equal(30000, far[3]);
            }
            Free(l);
        }

        [Fact]
        public void ColorCorrectionTextRefusesANonNumberAndXClearsTheRow()
        {
            using (var tool = new ColorCorrectTool(null, "cc", null, null))
            {
                ColorCorrectTool.TextRow t = tool.textRows_[2];
                // Stored values are 256 times what the boxes show: 2560 shows as 10, and typing
                // 128 gives 32768.
                t.takeValues(256 * 10, 256 * 20, 256 * 30, true, true);
                t.fromGreen_.Text = "128";
                // A lone minus is not a number, so activation keeps the old to-red value and
                // writes 10 back into the box.
                t.toRed_.Text = "-";
                tool.ColorCorrectTool_Text_Activate(t.toRed_, EventArgs.Empty);
                Assert.Equal(256 * 128, t.fromGreenVal_);
                Assert.True(t.toValid_);
                Assert.Equal(256 * 10, t.toRedVal_);
                Assert.Equal("10", t.toRed_.Text);

                tool.xButton_Click(t.xButton_, EventArgs.Empty);
                Assert.False(t.fromValid_ || t.toValid_);
                Assert.Equal("", t.fromRed_.Text);

                // A loaded map's row without a description, and the rows past its end, lose the old ones.
                tool.textRows_[0].userlabel_.Text = "old";
                tool.textRows_[1].userlabel_.Text = "old";
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ccmap" + Guid.NewGuid().ToString("N"));
                System.IO.Directory.CreateDirectory(dir);
                // One line of six numbers with no description, so only row 0 gets a value.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "m.rgbmap"), "15000 1000 1000 20000 1000 1000\n");
                ColorCorrectTool.WorkingDirectory = dir;
                // loadbut_Click shows a modal file dialog and waits. The timer ticks inside that
                // dialog's message loop, types the map's name and presses its accept button.
                // OpenForms is copied first because clicking can close the form while the loop
                // runs.
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) => {
                    foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
                        if (f.Modal) { timer.Stop(); f.ActiveControl.Text = "m.rgbmap"; f.AcceptButton.PerformClick(); }
                };
                timer.Start();
                tool.loadbut_Click(null, EventArgs.Empty);
                timer.Stop();
                Assert.True(tool.textRows_[0].fromValid_);
                Assert.Equal("", tool.textRows_[0].userlabel_.Text);
                Assert.Equal("", tool.textRows_[1].userlabel_.Text);
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OverlayMixesThePictureWithEachMethodsMixer()
        {
            ushort[] under = { 30000, 20000, 10000, 40000 }, over = { 20000, 5000, 10000, 30000 };
            RawLayer* pict = Layer(1, 1, over);
            using (var tool = new OverlayTool(null, "overlay", null))
            {
                ((ImageViewer)Field(tool, typeof(OverlayTool), "pictview")).loadLayer(pict, "picture");
                ((ValueControl)Field(tool, typeof(OverlayTool), "pressurescroll")).Value = 50f;
                var methods = (RadioGroup)Field(tool, typeof(OverlayTool), "methodlist");
                // Each of the nine methods is run through the tool at pressure 50 and compared
                // with its mixer called directly on a copy of the pixel.
                for (int m = 0; m < 9; m++)
                {
                    methods.SelectedIndex = m;
                    RawLayer* l = Layer(1, 1, under);
                    tool.StartDraw(new PointF(0.5f, 0.5f), MouseButtons.Left, l, null);
                    RawLayer* e = Layer(1, 1, under);
                    // The test expects 32767 to match pressure 50, and passes the same int as
                    // every mixer's state.
                    int tr = 32767;
                    void* mixer = &tr;
                    switch (m)
                    {
                        case 0: Module1.MixOverlay((PixelMixerOverlay*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 1: Module1.MixUnderlay((PixelMixerUnderlay*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 2: Module1.MixAdd((PixelMixerAdd*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 3: Module1.MixSubtract((PixelMixerSubtract*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 4: Module1.MixReplace((PixelMixerReplace*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 5: Module1.MixReplaceAlphaWithRed((PixelMixerReplaceAWithR*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 6: Module1.MixReplaceAlphaWithGreen((PixelMixerReplaceAWithG*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        case 7: Module1.MixReplaceAlphaWithBlue((PixelMixerReplaceAWithB*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                        default: Module1.MixReplaceAlphaWithAlpha((PixelMixerReplaceAWithA*)mixer, e->target_, over[0], over[1], over[2], over[3]); break;
                    }
                    Assert.Equal(Pix(e, 0, 0), Pix(l, 0, 0));
                    // Every method must change the pixel, so a mixer that left it alone fails
                    // here.
                    Assert.NotEqual(under, Pix(l, 0, 0));
                    Free(e);
                    Free(l);
                }
            }
        }

        [Fact]
        public void OverlayMovedOrRedrawnStartsFromTheImageAsItWas()
        {
            ushort[] back = { 1000, 2000, 3000, 65535 };
            RawLayer* pict = Layer(2, 2, new ushort[] { 65535, 0, 0, 65535 });
            RawLayer* l = Layer(6, 6, back);
            using (var tool = new OverlayTool(null, "overlay", null))
            {
                ((ImageViewer)Field(tool, typeof(OverlayTool), "pictview")).loadLayer(pict, "picture");
                // The 2 x 2 red picture drawn at (2, 2) covers pixels 1 and 2 each way.
                tool.StartDraw(new PointF(2f, 2f), MouseButtons.Left, l, null);
                Assert.Equal(65535, Pix(l, 1, 1)[0]);
                // Moving to (4, 4) puts back the image as it was at (1, 1) and draws over pixels 3
                // and 4 instead.
                tool.ContinueDraw(new PointF(4f, 4f), MouseButtons.Left, l, null);
                Assert.Equal(back, Pix(l, 1, 1));
                Assert.Equal(65535, Pix(l, 3, 3)[0]);

                // Stay Inside keeps the picture within the image's edge.
                ((CheckBox)Field(tool, typeof(OverlayTool), "stayinsidecheck")).Checked = true;
                // At (6, 6) the picture would cover 5 and 6, past the 6-pixel edge. It is pulled
                // in to cover 4 and 5, and pixel 3 returns to the background.
                tool.ContinueDraw(new PointF(6f, 6f), MouseButtons.Left, l, null);
                Assert.Equal(back, Pix(l, 3, 3));
                Assert.Equal(65535, Pix(l, 5, 5)[0]);
                Assert.Equal(65535, Pix(l, 4, 4)[0]);
            }
            Free(l);
        }

        [Fact]
        public void MeshWarpMovesAPointsPixelsToWhereItWasDragged()
        {
            RawLayer* l = Layer(40, 40);
            using (var tool = new MeshProbe())
            {
                // Only the third point moves, from (20, 30) to (26, 30); the first two stay put.
                tool.Points(new[] { new PointF(10, 10), new PointF(30, 10), new PointF(20, 30) },
                            new[] { new PointF(10, 10), new PointF(30, 10), new PointF(26, 30) });
                tool.perform(l);
                // The moved point's destination holds the colour from source x = 20, and the fixed
                // anchor keeps its own.
                Assert.Equal(20000, Pix(l, 26, 30)[0]);
                Assert.Equal(10000, Pix(l, 10, 10)[0]);
                Assert.Equal(20250, Pix(l, 23, 20)[0]); // a quarter of the way from 20000 to 21000

                // Destination points all on one spot make no mesh line: the warp leaves the image as it was.
                RawLayer* same = Layer(40, 40);
                tool.Points(new[] { new PointF(10, 10), new PointF(30, 10), new PointF(20, 30) },
                            new[] { new PointF(20, 20), new PointF(20, 20), new PointF(20, 20) });
                tool.perform(same);
                // An unchanged pixel here means the warp moved nothing.
                Assert.Equal(new ushort[] { 5000, 7000, 500, 65535 }, Pix(same, 5, 7));
                // Two points on one spot make no mesh either.
                tool.Points(new[] { new PointF(10, 10), new PointF(30, 10) }, new[] { new PointF(20, 20), new PointF(20, 20) });
                tool.perform(same);
                Assert.Equal(new ushort[] { 5000, 7000, 500, 65535 }, Pix(same, 5, 7));
                Free(same);
            }
            Free(l);
        }

        [Fact]
        public void DeperspectiveOfAnUprightRectangleIsACropAndScale()
        {
            RawLayer* l = Layer(40, 30);
            using (var tool = new DeperspectProbe())
            {
                PointF[] c = tool.Corners;
                // As their coordinates show, the corners go top-left, bottom-left, top-right,
                // bottom-right, marking a 20 x 10 rectangle.
                c[0] = new PointF(10, 5); c[1] = new PointF(10, 15); c[2] = new PointF(30, 5); c[3] = new PointF(30, 15);
                // A single number sets the width, and the corners' 2 : 1 shape gives height 20.
                tool.Size = "40";
                tool.perform(l);
                Assert.Equal(40, l->width_);
                Assert.Equal(20, l->height_);
                // Each output pixel (x, y) shows source (10 + x / 2, 5 + y / 2), so output (7, 3)
                // reads source (13, 6).
                for (int y = 0; y < 20; y++)
                    for (int x = 0; x < 40; x++)
                        Assert.Equal(new ushort[] { (ushort)((10 + x / 2) * 1000), (ushort)((5 + y / 2) * 1000), 500, 65535 }, Pix(l, x, y));
                // After perform, the corners describe the new image; ExtraUndo puts back the ones
                // from before.
                Assert.Equal(new PointF(40, 20), c[3]);
                tool.ExtraUndo();
                Assert.Equal(new PointF(30, 15), c[3]);
            }
            Free(l);
        }

        [Fact]
        public void DeperspectiveStraightensASkewedQuadrangleToTheGivenSize()
        {
            RawLayer* l = Layer(50, 50);
            using (var tool = new DeperspectProbe())
            {
                PointF[] c = tool.Corners;
                c[0] = new PointF(20, 5); c[1] = new PointF(5, 45); c[2] = new PointF(30, 5); c[3] = new PointF(45, 45);
                // Two numbers set width and height apart from the corners' shape.
                tool.Size = "12 x 8";
                tool.perform(l);
                Assert.Equal(12, l->width_);
                Assert.Equal(8, l->height_);
                // The trapezoid is taken as a rectangle seen in perspective: the
                // pixels are those the projective map of the corners points at.
                Assert.Equal(new ushort[] { 20000, 5000 }, new[] { Pix(l, 0, 0)[0], Pix(l, 0, 0)[1] });
                Assert.Equal(new ushort[] { 29000, 5000 }, new[] { Pix(l, 11, 0)[0], Pix(l, 11, 0)[1] });
                // The bottom row is not 7 / 8 of the way straight down the sides, which would
                // reach y = 40, but y = 36.
                Assert.Equal(new ushort[] { 9000, 36000 }, new[] { Pix(l, 0, 7)[0], Pix(l, 0, 7)[1] });
                Assert.Equal(new ushort[] { 40000, 36000 }, new[] { Pix(l, 11, 7)[0], Pix(l, 11, 7)[1] });
            }
            Free(l);
        }
    }
}
