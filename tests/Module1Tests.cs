/*
 * Drives the native image routines in Module1 directly on small layers and checks the pixels they
 * produce. Each layer holds four ushorts per pixel (red, green, blue, alpha). A job writes its
 * output into a separate target, which is then either moved into the layer or read as bytes.
 * Layers are freed by releasing their pixels before deleting the struct.
 */
using light;
using Xunit;

namespace light.Tests
{
    public unsafe class Module1Tests
    {
        /// <summary>
        /// Red of pixel i is i + 1, so a 3x2 layer reads 1 2 3 / 4 5 6 in row order; green and blue
        /// are offset by 100 and 200, and alpha is opaque.
        /// </summary>
        static RawLayer* NewLayer(int w, int h)
        {
            RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
            Module1.RawLayerResize(l, (uint)w, (uint)h);
            ushort* p = (ushort*)l->target_;
            for (int i = 0; i < w * h; i++, p += 4)
            {
                p[0] = (ushort)(i + 1); p[1] = (ushort)(100 + i); p[2] = (ushort)(200 + i); p[3] = 65535;
            }
            return l;
        }

        static void Free(RawLayer* l)
        {
            Module1.RawLayerRelease(l);
            Module1.delete(l);
        }

        /// <summary>
        /// Pixels are stored row by row, so (x, y) sits at y * width_ + x.
        /// </summary>
        static ushort Red(RawLayer* l, int x, int y) { return l->target_[y * l->width_ + x].red_; }

        [Fact]
        public void RotateClockwiseAndCropMoveIntoTheLayer()
        {
            // 3x2 layer, reds 1 2 3 / 4 5 6.
            RawLayer* l = NewLayer(3, 2);
            PixelTargetRaw target = new PixelTargetRaw();
            RawRotateClockwiseJob rot = new RawRotateClockwiseJob { target = &target, width = 3, height = 2, source = l->target_ };
            // Clockwise turn: each source column read upward becomes a row, so the bottom-left
            // source pixel (red 4) becomes the top-left of the 2x3 result.
            Module1.RawRotateClockwise(&rot);
            // The rotation writes only into target; moving it into the layer replaces the layer's
            // pixels and sets its size to 2x3, which the Red reads below rely on.
            Module1.RawTargetMoveToLayer(&target, l);
            Assert.Equal(2, l->width_);
            Assert.Equal(3, l->height_);
            Assert.Equal(new ushort[] { 4, 1, 5, 2, 6, 3 },
                         new[] { Red(l, 0, 0), Red(l, 1, 0), Red(l, 0, 1), Red(l, 1, 1), Red(l, 0, 2), Red(l, 1, 2) });

            // Crop 2x2 at (0,1) of the rotated 2x3 layer; the part outside is clipped.
            RawCropJob crop = new RawCropJob { target = &target, width = 2, height = 3, source = l->target_, destx = 0, desty = 1, tw = 2, th = 5 };
            // Source rows start at desty 1 and the requested height of 5 is clipped to the 2 rows
            // left, so the result is rows 1 and 2: 5 2 / 6 3. The same target is used again after
            // its earlier move.
            Module1.RawCrop(&crop);
            Module1.RawTargetMoveToLayer(&target, l);
            Assert.Equal(2, l->width_);
            Assert.Equal(2, l->height_);
            Assert.Equal(new ushort[] { 5, 2, 6, 3 }, new[] { Red(l, 0, 0), Red(l, 1, 0), Red(l, 0, 1), Red(l, 1, 1) });
            Free(l);
        }

        [Fact]
        public void Target24CopyWritesBgrOverTheBackground()
        {
            RawLayer* l = NewLayer(2, 1);
            ushort* p = (ushort*)l->target_;
            // Channels are 16-bit and the 24-bit output keeps their high bytes, so 0xff00, 0x8000
            // and 0x1000 become ff, 80 and 10.
            p[0] = 0xff00; p[1] = 0x8000; p[2] = 0x1000; p[3] = 65535;   // opaque
            p[4] = 0xffff; p[5] = 0xffff; p[6] = 0xffff; p[7] = 0;       // transparent
            PixelTarget24bppRGB target = new PixelTarget24bppRGB { backR = 0x2000, backG = 0x4000, backB = 0x6000 };
            Target24CopyJob job = new Target24CopyJob { target = &target, width = 2, height = 1, source = l->target_ };
            Module1.Target24Copy(&job);
            // Two pixels of 3 bytes take 6 bytes, yet each row is 8 bytes long.
            Assert.Equal(8, target.pitch);
            // After the copy, the written row lies one pitch before bitmapbase.
            byte* o = target.bitmapbase - target.pitch;
            // Bytes come out blue, green, red; the transparent second pixel shows the high bytes
            // of backB, backG and backR instead of its own white.
            Assert.Equal(new byte[] { 0x10, 0x80, 0xff, 0x60, 0x40, 0x20 }, new[] { o[0], o[1], o[2], o[3], o[4], o[5] });
            Module1.Target24Release(&target);
            Free(l);
        }
        [Fact]
        public void OverlayScaleRenderMixesAtTheTargetOffset()
        {
            RawLayer* dest = NewLayer(2, 1);
            ushort* d = (ushort*)dest->target_;
            // The destination starts black and opaque: every fourth ushort is alpha.
            for (int i = 0; i < 8; i++) d[i] = (ushort)(i % 4 == 3 ? 65535 : 0);
            RawLayer* src = NewLayer(1, 1);
            ushort* s = (ushort*)src->target_;
            s[0] = s[1] = s[2] = s[3] = 65535;
            // destx 1 puts the 1x1 source over the second destination pixel; transparency 32768 is
            // half of the 16-bit range.
            OverlayTarget target = new OverlayTarget { transparency = 32768, width = 2, height = 1, data = dest->target_, destx = 1, desty = 0 };
            PixelSourceScaleBase scaler;
            Module1.ScaleBaseInit(&scaler, 1, 1, src->target_, 0, 0, 1, 1, 1, 1);
            OverlayScaleJob job;
            Module1.OverlayScaleInit(&job, &target, &scaler);
            Module1.OverlayScaleRender(&job);
            // The first pixel stays black; the second becomes the half-way mix of black and white,
            // 32768 per channel, with alpha still opaque.
            Assert.Equal(new ushort[] { 0, 0, 0, 65535, 32768, 32768, 32768, 65535 },
                         new[] { d[0], d[1], d[2], d[3], d[4], d[5], d[6], d[7] });

            PointStack stack = new PointStack { width = 2, height = 2 };
            Module1.PointStackPush(&stack, 1, 1, 9);
            // x 2 lies outside a stack 2 wide, so this push is dropped and pindex still counts one
            // point.
            Module1.PointStackPush(&stack, 2, 0, 9);
            Assert.Equal(1, stack.pindex);
            // Each point is kept as three ints: x, y and the pushed value.
            Assert.Equal(new[] { 1, 1, 9 }, new[] { ((int*)stack.pbase)[0], ((int*)stack.pbase)[1], ((int*)stack.pbase)[2] });
            Module1.PointStackRelease(&stack);
            Free(dest);
            Free(src);
        }
    }
}
