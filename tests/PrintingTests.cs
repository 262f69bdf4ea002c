/*
 * Tests the print layout dialog, the page printing of PrintTool, and the rendering of an image
 * file for print. SolidSource is a print source that paints a 2x2 all-red image and records the
 * flip and crop flags it was called with, so a test can tell whether the printer turned an image.
 * Private fields and the page handler are reached through reflection, and pages are drawn onto a
 * 100x100 bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using light;
using Xunit;

namespace light.Tests
{
    // A print source that renders one colour and remembers how it was asked.
    unsafe class SolidSource : PrintSource
    {
        public bool flip_, crop_;
        /// <summary>
        /// Every image reports 20x40, taller than wide.
        /// </summary>
        public Size GetImageSize(ImageDatabase imageData, bool crop) { return new Size(20, 40); }
        public void RenderImage(ImageDatabase imageData, PixelTarget24bppRGB* target, bool flip, bool crop)
        {
            flip_ = flip; crop_ = crop;
            // The background is full red; writing two background pixels per line for two lines
            // gives a 2x2 red image, with each line closed by Target24NextLine.
            target->backR = 65535; target->backG = target->backB = 0;
            Module1.Target24Resize(target, 2, 2);
            for (int y = 0; y < 2; y++) { Module1.Target24WriteBackground(target, 2); Module1.Target24NextLine(target); }
        }
    }

    public unsafe class PrintingTests
    {
        static PageSettings A4()
        {
            PageSettings page = new PageSettings();
            // PaperSize and Margins are in hundredths of an inch, so with 100 on each side the
            // printable area is 627x969 at (100, 100), as the layout test expects.
            page.PaperSize = new PaperSize("A4", 827, 1169);
            page.Margins = new Margins(100, 100, 100, 100);
            page.Landscape = false;
            return page;
        }

        static void Set(object o, string field, object value)
        {
            // Sets a private instance field by name; GetField returns null if the name does not
            // match.
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }

        [Fact]
        public void LayoutFillsAPageWithoutOverlapThenSpillsAndCropChangesTheSizes()
        {
            if (Turds.instance_ == null) new Turds();
            PrintLayoutComponent[] comps = new PrintLayoutComponent[3];
            for (int i = 0; i < 3; i++)
                comps[i] = new PrintLayoutComponent { origsize_ = new Size(3000, 2000), cropsize_ = new Size(1000, 1000) };
            using (PrintLayoutDlg dlg = new PrintLayoutDlg(A4(), comps))
            {
                // The layout read below follows this selection; 5 inches is 500 hundredths.
                dlg.size_.SelectedIndex = 4; // 3.5 x 5 inches
                Rectangle area = new Rectangle(100, 100, 627, 969);
                Rectangle[] r = new Rectangle[3];
                for (int i = 0; i < 3; i++)
                {
                    r[i] = new Rectangle(comps[i].destx_, comps[i].desty_, comps[i].destwidth_, comps[i].destheight_);
                    Assert.True(area.Contains(r[i]));
                    // Each image's longer side is 5 inches.
                    Assert.Equal(500, Math.Max(r[i].Width, r[i].Height));
                }
                // Two images fit on page 0, and the third goes to page 1, starting at the top-left
                // margin corner.
                Assert.Equal(new[] { 0, 0, 1 }, new[] { comps[0].destpage_, comps[1].destpage_, comps[2].destpage_ });
                Assert.False(r[0].IntersectsWith(r[1]));
                Assert.Equal(new Point(100, 100), r[2].Location);

                Assert.False(dlg.Crop);
                dlg.crop_.Checked = true;
                Assert.True(dlg.Crop);
                // With crop on, the square 1000x1000 size is laid out instead, so both sides
                // become 3.5 inches, 350.
                Assert.Equal(new Size(350, 350), new Size(comps[0].destwidth_, comps[0].destheight_));
            }
        }

        [Fact]
        public void PrintPageDrawsItsImagesTurnedAsLaidOutAndSaysIfMorePagesFollow()
        {
            SolidSource src = new SolidSource();
            PrintTool tool = new PrintTool(null, new PrintSource[] { src, src });
            // The first slot is 40x20, wide, for a 20x40 image, so the image has to be turned; the
            // second slot matches the image and lies on page 1.
            Set(tool, "comps_", new PrintLayoutComponent[] {
                new PrintLayoutComponent { origsize_ = new Size(20, 40), destpage_ = 0, destx_ = 10, desty_ = 10, destwidth_ = 40, destheight_ = 20 },
                new PrintLayoutComponent { origsize_ = new Size(20, 40), destpage_ = 1, destwidth_ = 20, destheight_ = 40 } });
            MethodInfo printPage = typeof(PrintTool).GetMethod("doc_PrintPage", BindingFlags.NonPublic | BindingFlags.Instance);
            using (Bitmap bm = new Bitmap(100, 100))
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.Clear(Color.White);
                Rectangle page = new Rectangle(0, 0, 100, 100);
                // Page bounds and margin bounds both cover the whole bitmap.
                PrintPageEventArgs e = new PrintPageEventArgs(g, page, page, A4());
                // The handler draws the components of the current page and sets HasMorePages; the
                // tool keeps its page count between calls, so calling it again prints the next
                // page.
                printPage.Invoke(tool, new object[] { null, e });
                Assert.True(e.HasMorePages);
                Assert.True(src.flip_);
                Assert.False(src.crop_);
                // (30, 20) lies inside the slot from (10, 10) to (50, 30) and is pure red; points
                // to the right of it or below it stay white.
                Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bm.GetPixel(30, 20).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bm.GetPixel(80, 20).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bm.GetPixel(30, 60).ToArgb());

                printPage.Invoke(tool, new object[] { null, e });
                // The second call prints page 1, the last one, without a turn.
                Assert.False(e.HasMorePages);
                Assert.False(src.flip_);
            }
        }
        [Fact]
        public void ImageFileRendersAListedFileAsItIsOrCroppedAndTurned()
        {
            string path = Path.Combine(Path.GetTempPath(), "printing-test.png");
            using (Bitmap bm = new Bitmap(4, 2))
            {
                // Pixel (x, y) has red x * 60 and green y * 100, so each pixel can be told apart
                // by its bytes.
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 4; x++)
                        bm.SetPixel(x, y, Color.FromArgb(x * 60, y * 100, 0));
                bm.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            using (ImageDatabase db = new ImageDatabase())
            {
                ImageFile f = db.AddToDatabase(path);
                PixelTarget24bppRGB t = new PixelTarget24bppRGB();
                f.RenderImage(db, &t, false, false);
                byte* p = (byte*)t.screenbitmap;
                Assert.Equal(new Size(4, 2), new Size(t.width, t.height));
                // Rows are pitch bytes apart and pixels three bytes each, blue first: offset pitch
                // + 9 is pixel (3, 1), with green 100 and red 180.
                Assert.Equal(new byte[] { 0, 100, 180 }, new[] { p[t.pitch + 9], p[t.pitch + 10], p[t.pitch + 11] });

                f.CropRectangle = new RectangleF(1, 0, 3, 2);
                // Cropping keeps columns 1 to 3; flip then turns the 3x2 crop into a 2x3 output.
                f.RenderImage(db, &t, true, true);
                p = (byte*)t.screenbitmap;
                Assert.Equal(new Size(2, 3), new Size(t.width, t.height));
                // Output (0, 0) holds image pixel (1, 1), red 60 and green 100, and output (1, 2)
                // holds image pixel (3, 0), red 180, so the crop is turned clockwise.
                Assert.Equal(new byte[] { 0, 100, 60 }, new[] { p[0], p[1], p[2] });
                Assert.Equal(new byte[] { 0, 0, 180 }, new[] { p[2 * t.pitch + 3], p[2 * t.pitch + 4], p[2 * t.pitch + 5] });
                Module1.Target24Release(&t);
            }
            // The PNG lives in the shared temp folder and is removed here.
            File.Delete(path);
        }
    }
}
