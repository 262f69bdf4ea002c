/*
 * Runs image transforms and effect dialogs directly on raw layers held in unmanaged memory, then
 * checks sizes and single pixels. NewLayer allocates and fills a layer through Module1, At reads a
 * pixel by row-major index, and Free releases a layer. Each test therefore frees its input and
 * every distinct layer that a perform call returns. Dialog fields are reached by reflection
 * through Control, and Viewer gives dialogs that need one an ImageViewer that holds a test layer.
 * The static constructor does the setup the dialogs expect from Form1 before any test runs.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using light;
using Xunit;

namespace light.Tests
{
    /// <summary>
    /// Marked unsafe because the tests hold RawLayer pointers and index their pixel buffers
    /// directly.
    /// </summary>
    public unsafe class EffectsTests
    {
        // What Form1 sets up for the dialogs.
        static EffectsTests() { new Turds(); MyStyle.SetBaseFont(new Font("Microsoft Sans Serif", 11F)); }

        // A w x h layer of one colour with a white pixel at (mx, my).
        static RawLayer* NewLayer(int w, int h, ushort r, ushort g, ushort b, int mx = 0, int my = 0)
        {
            // @new only reserves sizeof(RawLayer) bytes; RawLayerInit prepares that memory, and
            // RawLayerResize sizes the pixel buffer.
            RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            Module1.RawLayerResize(l, (uint)w, (uint)h);
            // Sets every one of the w*h pixels with full alpha, so no pixel keeps whatever the
            // resize left there.
            for (int i = 0; i < w * h; i++)
                l->target_[i] = new RawLayerPixel { red_ = r, green_ = g, blue_ = b, alpha_ = 65535 };
            // Written after the fill so that it overrides it; with the default arguments it lands
            // at index 0. Row-major: for w = 3, (1, 1) is index 4.
            l->target_[my * w + mx] = new RawLayerPixel { red_ = 65535, green_ = 65535, blue_ = 65535, alpha_ = 65535 };
            return l;
        }

        /// <summary>
        /// Uses the layer's own width, so the result stays right after a transform has changed the
        /// size.
        /// </summary>
        static RawLayerPixel At(RawLayer* l, int x, int y) { return l->target_[y * l->width_ + x]; }

        static void Free(RawLayer* l) { Module1.RawLayerRelease(l); Module1.delete(l); }

        static T Control<T>(object dialog, string name)
        {
            // The dialogs keep their controls in private instance fields. A wrong name makes
            // GetField return null, and the call then throws.
            return (T)dialog.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        static ImageViewer Viewer(Form f, int w, int h)
        {
            // The viewer gets a fresh layer with 1000 on each channel and a white pixel at (0, 0).
            ImageViewer v = new ImageViewer(f, "test", null, true);
            v.loadLayer(NewLayer(w, h, 1000, 1000, 1000), "test");
            return v;
        }

        [Theory]
        [InlineData(ChangeOrientationMethod.rotate90, 1, 0)]
        [InlineData(ChangeOrientationMethod.rotate180, 2, 1)]
        [InlineData(ChangeOrientationMethod.rotate270, 0, 2)]
        [InlineData(ChangeOrientationMethod.flipvertical, 0, 1)]
        [InlineData(ChangeOrientationMethod.fliphorizontal, 2, 0)]
        public void OrientationChangeMovesTheTopLeftPixel(ChangeOrientationMethod method, int x, int y)
        {
            // 3x2 black with white at (0, 0). Each case gives where that pixel ends up; for
            // example, rotate90 makes the layer 2 wide, with the pixel at (1, 0).
            RawLayer* l = NewLayer(3, 2, 0, 0, 0);
            // perform works in place and returns the pointer it was given, so only l is freed.
            Assert.True(l == new ChangeOrientation(method).perform(l));
            bool turned = method == ChangeOrientationMethod.rotate90 || method == ChangeOrientationMethod.rotate270;
            // Quarter turns make the 3x2 layer 2x3; the half turn and the flips keep the width at
            // 3.
            Assert.Equal(turned ? 2 : 3, l->width_);
            Assert.Equal(65535, At(l, x, y).red_);
            Free(l);
        }

        [Fact]
        public void CropLimitSizeAndCenterCropGiveTheirSizes()
        {
            // 40x20 black with white at (21, 10).
            RawLayer* l = NewLayer(40, 20, 0, 0, 0, 21, 10);
            // Attaches one property with a 2-byte value, so the test can check that the crop
            // copies properties into new memory rather than sharing the pointer.
            l->props_.list_ = (RawLayerProperty*)Module1.malloc((uint)sizeof(RawLayerProperty));
            l->props_.list_[0] = new RawLayerProperty { tag_ = 270, type_ = 2, length_ = 2, value_ = (byte*)Module1.malloc(2) };
            l->props_.count_ = 1;
            // From x = 20 a width of 30 would reach 50, past the width of 40, so 20 columns
            // remain. Rows 9 and 10 are kept, which puts (21, 10) at (1, 1).
            RawLayer* c = new CropTransform(new RectangleF(20, 9, 30, 2)).perform(l);   // clipped at the right side
            Assert.Equal(new Size(20, 2), new Size(c->width_, c->height_));
            Assert.True(c->props_.count_ == 1 && c->props_.list_[0].value_ != l->props_.list_[0].value_);
            Assert.Equal(65535, At(c, 1, 1).red_);
            // A rectangle that starts at x = 50 lies wholly outside the layer and gives null
            // rather than an empty layer.
            Assert.True(new CropTransform(new RectangleF(50, 0, 5, 5)).perform(l) == null);
            // 40x20 limited to 10 becomes 10x5, which keeps the 2:1 aspect.
            RawLayer* s = new LimitSize(10).perform(l);
            Assert.Equal(new Size(10, 5), new Size(s->width_, s->height_));
            // A size that already fits still comes back as a new layer, so that layer is freed
            // too.
            RawLayer* k = new LimitSize(40).perform(l);
            Assert.True(k != l && k->width_ == 40 && k->height_ == 20);
            // Centring a 10x10 square in 40x20 starts at (15, 5), so (21, 10) moves to (6, 5).
            RawLayer* m = new CenterCrop(10).perform(l);
            Assert.Equal(new Size(10, 10), new Size(m->width_, m->height_));
            Assert.Equal(65535, At(m, 6, 5).red_);
            Free(l); Free(c); Free(s); Free(k); Free(m);
        }

        [Fact]
        public void GeneralRotationBy90EqualsRotateRightAndBy30WidensWithTransparentCorners()
        {
            using (var tool = new GenRotationTool(null))
            {
                // The angle is set directly on the dialog's slider field; 90 must match the
                // quarter turn pixel for pixel.
                Control<ValueControl>(tool, "anglescroll").Value = 90;
                // 4x2 with white at (1, 0).
                RawLayer* l = NewLayer(4, 2, 0, 0, 0, 1, 0);
                RawLayer* g = tool.perform(l);
                // l is turned in place only after g has been made from the original, so both hold
                // the same rotation of the same input.
                new ChangeOrientation(ChangeOrientationMethod.rotate90).perform(l);
                Assert.Equal(new Size(l->width_, l->height_), new Size(g->width_, g->height_));
                // 8 is the 4x2 pixel count.
                for (int i = 0; i < 8; i++)
                    Assert.Equal(l->target_[i].red_, g->target_[i].red_);
                Control<ValueControl>(tool, "anglescroll").Value = 30;
                // This rotates the already turned 2x4 layer by 30. The result grows to 4x4: the
                // corner outside the rotated area has alpha 0, and (1, 2) inside it is fully
                // opaque.
                RawLayer* t = tool.perform(l);
                Assert.Equal(new Size(4, 4), new Size(t->width_, t->height_));
                Assert.Equal(0, At(t, 0, 0).alpha_);
                Assert.Equal(65535, At(t, 1, 2).alpha_);
                Free(l); Free(g); Free(t);
            }
        }

        [Fact]
        public void ResizeToolHalvesTheImageKeepingItsAspect()
        {
            using (var f = new Form())
            {
                // 640x480, so a width of 320 should give a height of 240 at the same ratio.
                ImageViewer v = Viewer(f, 640, 480);
                var tool = new ResizeTool(v);
                var width = Control<SmartTextBox>(tool, "widthtext");
                width.Text = "320";
                // Activate is called as the box would call it on commit; the height field is then
                // recomputed from the new width.
                width.Activate(width, EventArgs.Empty);
                Assert.Equal("240", Control<SmartTextBox>(tool, "heighttext").Text);
                // The returned layer is owned by the test and freed right after the check.
                RawLayer* l = v.ApplyAndReturn(tool);
                Assert.Equal(new Size(320, 240), new Size(l->width_, l->height_));
                Free(l);
                // A width far out of range leaves the height text at "0".
                width.Text = "99999999999";
                width.Activate(width, EventArgs.Empty);
                Assert.Equal("0", Control<SmartTextBox>(tool, "heighttext").Text);
                // Disposed by hand because the tool is not in a using block.
                tool.Dispose();
            }
        }

        // Applies the dialog at its opening settings and after set(), to a grey
        // layer with a white pixel at (2, 2); gives the pixel at (x, y) before and after.
        static RawLayerPixel[] Adjust(Form tool, Action set, int x, int y)
        {
            // The cast throws for any dialog that is not also an ImageTransform.
            var t = (ImageTransform)tool;
            // 9x9 with channels 30000, 20000 and 10000, and white at (2, 2).
            RawLayer* l = NewLayer(9, 9, 30000, 20000, 10000, 2, 2);
            // The run at the opening settings must also return a new layer, not l.
            RawLayer* neutral = t.perform(l);
            set();
            RawLayer* changed = t.perform(l);
            Assert.True(neutral != l && changed != l);
            // The pixels are copied out as structs before Free, so the returned values outlive the
            // layers.
            var r = new[] { At(l, x, y), At(neutral, x, y), At(changed, x, y) };
            Free(l); Free(neutral); Free(changed);
            return r;
        }

        [Fact]
        public void AdjustmentsMoveAPixelAndLeaveItAtTheirNeutralSetting()
        {
            RawLayerPixel[] p;
            using (var f = new Form())
            {
                ImageViewer v = Viewer(f, 9, 9);
                using (var bright = new BrightnessTool(v))
                    p = Adjust(bright, () => Control<ValueControl>(bright, "parameterscroll").Value = 0.25f, 0, 0);
                Assert.True(p[2].red_ > p[0].red_ && p[2].blue_ > p[0].blue_);
                Assert.Equal(p[0], p[1]);

                using (var tint = new TintTool(v))
                    p = Adjust(tint, () => { Control<RadioGroup>(tint, "methodlist").SelectedIndex = 1;
                                             Control<ValueControl>(tint, "parameterscroll").Value = 0.25f; }, 0, 0);
                Assert.True(p[2].red_ > p[0].red_ && p[2].green_ == p[0].green_);
                Assert.Equal(p[0], p[1]);

                using (var sat = new SaturationTool(v))
                    p = Adjust(sat, () => Control<ValueControl>(sat, "parameterscroll").Value = 0.5f, 0, 0);
                // 0.5 lowers red and raises blue of a pixel whose red is above its blue.
                Assert.True(p[2].red_ < p[0].red_ && p[2].blue_ > p[0].blue_);
                Assert.Equal(p[0], p[1]);

                using (var blur = new BlurTool(v))
                {
                    var radius = Control<ValueControl>(blur, "parameterscroll");
                    // Method 2 at radius 0.1 is the neutral run; radius 2 spreads the white at (2,
                    // 2) into (3, 2), which raises its red.
                    Control<RadioGroup>(blur, "methodlist").SelectedIndex = 2;
                    radius.Value = 0.1f;
                    p = Adjust(blur, () => radius.Value = 2, 3, 2);
                }
                Assert.True(p[2].red_ > p[0].red_);
                Assert.Equal(p[0], p[1]);

                using (var burn = new EdgeBurnTool(v))
                {
                    // The edge burn has no setting to change here: its opening result darkens the
                    // edge pixel (0, 4) and leaves the centre (4, 4) at 30000.
                    Assert.True(Adjust(burn, () => { }, 0, 4)[1].red_ < 30000);
                    Assert.Equal(30000, Adjust(burn, () => { }, 4, 4)[1].red_);
                }
            }
        }
    }
}
