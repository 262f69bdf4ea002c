/*
 * Tests loading through ImageDatabase, the ImageViewer's sampling and titles, and the picker and
 * viewer windows driven through TestForm1's menus. The constructor fills a new temp directory with
 * a 2x2 pattern saved as PNG and GIF, the oriented JPEG and two files that are not images, and
 * Dispose disposes the database and deletes that directory. Every RawLayer pointer a test gets is
 * read through Pixel and must be handed back through Free. The window tests click menu items found
 * by their text and then check picker counts and viewer titles.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using light;
using Xunit;

namespace light.Tests
{
    // A viewer with its display cache opened for the tests.
    class TestViewer : ImageViewer
    {
        /// <summary>
        /// The fixed 100x100 size gives the pixel coordinates checked in
        /// ViewerFitsAndSamplesTheLayer a known place in the fitted picture.
        /// </summary>
        public TestViewer(ImageDatabase db) : base(null, "viewer", db) { Size = new Size(100, 100); }
        /// <summary>
        /// Exposes the rendered bitmap so tests can read its pixels with GetPixel.
        /// </summary>
        public Bitmap Shown { get { return image_; } }
        public PointF CenterNow { get { return center_; } }
    }

    /// <summary>
    /// Unsafe because the tests read RawLayer fields and pixel buffers through pointers; xUnit
    /// builds a new instance per test, so each test gets its own directory and database.
    /// </summary>
    public unsafe class ViewingTests : IDisposable
    {
        // A 4x2 JPEG, white with a red pixel at the top left, EXIF orientation 6 and make "TestCam".
        internal const string Jpeg6 = "/9j/4QB2RXhpZgAATU0AKgAAAAgABgEPAAIAAAAIAAAAVgESAAMAAAABAAYAAAEaAAUAAAABAAAAXgEbAAUAAAABAAAAZgEoAAMAAAABAAIAAAITAAMAAAABAAEAAAAAAABUZXN0Q2FtAAAAAEgAAAABAAAASAAAAAH/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/2wBDAQMDAwQDBAgEBAgQCwkLEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBD/wAARCAACAAQDAREAAhEBAxEB/8QAFAABAAAAAAAAAAAAAAAAAAAACf/EABoQAAMBAQEBAAAAAAAAAAAAAAECBAMFABH/xAAVAQEBAAAAAAAAAAAAAAAAAAACA//EABsRAQEBAAMBAQAAAAAAAAAAAAECAwARIQQx/9oADAMBAAIRAxEAPwBS+fz4OTBNy+XFhHFHik800+a55Y5IoVERFACqAAAAPgAAHjETEkydB+HK776/VrW+9NXStUqqr2qvqr6r6vP/2Q==";
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so runs never share a directory.
        /// </summary>
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "neglight-view-" + Guid.NewGuid().ToString("N"));
        readonly ImageDatabase db_ = new ImageDatabase();

        public ViewingTests()
        {
            Directory.CreateDirectory(dir_);
            using (var bm = new Bitmap(2, 2))
            {
                // Top row red then green, bottom row blue then half-transparent white (alpha 128),
                // so each corner tells channel order and alpha scaling apart.
                bm.SetPixel(0, 0, Color.FromArgb(255, 255, 0, 0));
                bm.SetPixel(1, 0, Color.FromArgb(255, 0, 255, 0));
                bm.SetPixel(0, 1, Color.FromArgb(255, 0, 0, 255));
                bm.SetPixel(1, 1, Color.FromArgb(128, 255, 255, 255));
                bm.Save(Path.Combine(dir_, "pat.png"), ImageFormat.Png);
                // The upper-case extension lets the list test show that scanning accepts
                // extensions in any case.
                bm.Save(Path.Combine(dir_, "pat.GIF"), ImageFormat.Gif);
            }
            File.WriteAllBytes(Path.Combine(dir_, "o6.jpg"), Convert.FromBase64String(Jpeg6));
            // notes.txt has an extension the list skips, while bad.jpg passes the name check and
            // fails only when decoded.
            File.WriteAllText(Path.Combine(dir_, "notes.txt"), "not an image");
            File.WriteAllText(Path.Combine(dir_, "bad.jpg"), "not an image");
        }

        public void Dispose()
        {
            db_.Dispose();
            Directory.Delete(dir_, true);
        }

        /// <summary>
        /// The offset counts in elements of target_, row-major with no row padding, then four
        /// 16-bit channels are read in order; for (1,1) on a width of 2 that is element 3.
        /// </summary>
        static ushort[] Pixel(RawLayer* l, int x, int y)
        {
            ushort* p = (ushort*)(l->target_ + y * l->width_ + x);
            return new[] { p[0], p[1], p[2], p[3] };
        }

        /// <summary>
        /// The buffer is released before the struct that holds its pointer is deleted.
        /// </summary>
        static void Free(RawLayer* l)
        {
            Module1.RawLayerRelease(l);
            Module1.delete(l);
        }

        [Fact]
        public void PngDecodesToSixteenBitPixels()
        {
            RawLayer* l = db_.LoadFile(db_.AddToDatabase(Path.Combine(dir_, "pat.png")));
            Assert.Equal(2, l->width_);
            // 8-bit 255 becomes 65535, and the next check shows the factor is 257: alpha 128
            // becomes 32896, not the 32768 a shift by 8 would give.
            Assert.Equal(new ushort[] { 65535, 0, 0, 65535 }, Pixel(l, 0, 0));
            Assert.Equal(new ushort[] { 0, 0, 65535, 65535 }, Pixel(l, 0, 1));
            Assert.Equal(128 * 257, Pixel(l, 1, 1)[3]);
            Free(l);
        }

        [Fact]
        public void OrientationSixTurnsTheJpegUpright()
        {
            ImageFile f = db_.AddToDatabase(Path.Combine(dir_, "o6.jpg"));
            RawLayer* l = db_.LoadFile(f);
            // Orientation 6 turns the stored 4x2 picture into 2x4, moving the red top-left pixel
            // to the top right, (1,0); the threshold allows for JPEG loss, since white would have
            // a green near 65535.
            Assert.Equal(2, l->width_);
            Assert.Equal(4, l->height_);
            Assert.True(Pixel(l, 1, 0)[1] < 30000);
            // 274 is the EXIF orientation tag, kept in the layer's properties after the rotation.
            Assert.Equal(6u, l->props_.get(274));
            Assert.Equal("TestCam", f.cameramake);
            Assert.Equal(6, f.orientation);
            Free(l);
        }

        [Fact]
        public void SecondLoadIsACacheHitAndACopy()
        {
            ImageFile f = db_.AddToDatabase(Path.Combine(dir_, "pat.png"));
            RawLayer* a = db_.LoadFile(f);
            uint hits = db_.hits_;
            RawLayer* b = db_.LoadFile(f);
            // The second load counts exactly one hit, yet returns its own buffer, so each caller
            // owns a copy and both must be freed.
            Assert.Equal(hits + 1, db_.hits_);
            Assert.NotEqual((IntPtr)a->target_, (IntPtr)b->target_);
            Assert.Equal(Pixel(a, 1, 0), Pixel(b, 1, 0));
            Free(a);
            Free(b);
        }

        [Fact]
        public void OneRecordForTwoSpellingsOfAPath()
        {
            ImageFile f = db_.AddToDatabase(Path.Combine(dir_, "pat.png"));
            // sub does not exist in this test, so the match relies on the path being normalized by
            // its text, giving the same record.
            Assert.Same(f, db_.AddToDatabase(dir_ + "/./sub/../pat.png"));
            // The stored name uses '/' as its separator whatever spelling was passed in.
            Assert.Equal(dir_ + "/pat.png", f.fullname);
            Assert.True(f.validtimes && f.length > 0);
            // A file that does not exist gives null instead of an exception.
            Assert.Null(db_.AddToDatabase(dir_ + "/nowhere/pat.png"));
        }

        [Fact]
        public void AFileThatIsNoImageGivesAnError()
        {
            ImageFile f = db_.AddToDatabase(Path.Combine(dir_, "bad.jpg"));
            Assert.ThrowsAny<SystemException>(() => { db_.LoadFile(f); });
            // The second load throws too, so a failed decode is not remembered as a good one.
            Assert.ThrowsAny<SystemException>(() => { db_.LoadFile(f); });
            // The extension check ignores case and takes no leading dot.
            Assert.True(ImageFile.ValidFileNameExtention("JPG") && ImageFile.ValidFileNameExtention("nlt"));
            Assert.False(ImageFile.ValidFileNameExtention("txt"));
        }

        [Fact]
        public void ViewerFitsAndSamplesTheLayer()
        {
            using (var viewer = new TestViewer(db_))
            {
                viewer.loadLayer(Module1.NewTestImage(4), "bars");
                Assert.Equal(Color.FromArgb(0, 0, 255), viewer.Shown.GetPixel(20, 50));
                Assert.Equal(Color.FromArgb(255, 255, 255), viewer.Shown.GetPixel(95, 50));
                // Changing the zoom adds the percentage in parentheses to the title.
                viewer.ResizeMode = ResizeModeList.Zoom25;
                Assert.Equal("bars (25%)", viewer.GetFormTitle());

                // Builds a layer by hand: raw allocation, init, then a 2x1 resize giving 8
                // ushorts, four channels per pixel.
                RawLayer* l = Module1.RawLayerInit((RawLayer*)Module1.@new((uint)sizeof(RawLayer)));
                Module1.RawLayerResize(l, 2, 1);
                ushort* p = (ushort*)l->target_;
                // Values 0..2 are zero and the rest 65535, so pixel 0 is opaque black and pixel 1
                // white.
                for (int i = 0; i < 8; i++) p[i] = (ushort)(i < 3 ? 0 : 65535);
                viewer.loadLayer(l, "black and white");
                // At half scale the two pixels meet in one: Single takes one sample (black, G 0),
                // while Linear blends black and white to about half, 127 in 8 bits.
                viewer.ScalingFactors = new SizeF(0.5f, 0.5f);
                viewer.ScalingMethod = ScalingMethodList.Single;
                Assert.Equal(0, viewer.Shown.GetPixel(0, 0).G);
                viewer.ScalingMethod = ScalingMethodList.Linear;
                Assert.Equal(127, viewer.Shown.GetPixel(0, 0).G);
            }
        }

        static ToolStripMenuItem Item(TestForm1 form, string menu, string item)
        {
            // Single throws on a missing or repeated menu, while First skips separators by taking
            // only menu items.
            var m = form.Menus.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == menu);
            return m.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == item);
        }

        [Fact]
        public void ListScansFilesAndFoldersAndTheViewerFollows()
        {
            string sub = Path.Combine(dir_, "sub");
            Directory.CreateDirectory(sub);
            File.Copy(Path.Combine(dir_, "pat.png"), Path.Combine(sub, "a.png"));
            File.Copy(Path.Combine(dir_, "pat.GIF"), Path.Combine(sub, "b.GIF"));
            File.Copy(Path.Combine(dir_, "notes.txt"), Path.Combine(sub, "notes.txt"));
            using (var form = new TestForm1())
            {
                form.Show();
                Item(form, "File", "New List").PerformClick();
                ImagePicker picker = form.findAllPickers().Single();
                // Counts 2 because notes.txt is skipped and a.png and b.GIF are kept.
                picker.ScanDirectory(sub);
                Assert.Equal(2, picker.Count);
                // ScanFile adds one entry and returns it; selecting it opens the picture in the
                // viewer.
                picker.SelectedItem = picker.ScanFile(Path.Combine(dir_, "pat.png"));
                Assert.Equal(3, picker.Count);
                ImageViewer viewer = form.findCurrentViewer();
                Assert.StartsWith("pat.png", viewer.GetFormTitle());
                Assert.True(Item(form, "Resize", "Fit Window").Checked && Item(form, "Resize", "Nine Sample Method").Checked);

                // Moving down selects the next entry, and the viewer takes that file's name.
                picker.ImagePicker_KeyCommand(new KeyCommandArgs((int)Keys.Down));
                Assert.Equal(picker.SelectedItem.file_.Name, viewer.Name);
                Assert.NotEqual("pat.png", viewer.Name);

                Item(form, "Resize", "50%").PerformClick();
                Assert.EndsWith("(50%)", viewer.GetFormTitle());
                Assert.True(Item(form, "Resize", "50%").Checked);

                var drop = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(dir_, "pat.GIF") });
                // Dropping a file adds a fourth entry and shows it at once.
                picker.DragDropImpl(new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Link, DragDropEffects.None));
                Assert.Equal(4, picker.Count);
                Assert.StartsWith("pat.GIF", viewer.GetFormTitle());

                ((ToolStripMenuItem)Item(form, "File", "Test Image").DropDownItems[2]).PerformClick();
                // The third Test Image submenu entry gives the viewer the name "Test Image 3".
                Assert.Equal("Test Image 3", viewer.Name);
                picker.FindForm().Close();
                viewer.FindForm().Close();
            }
        }

        [Fact]
        public void AFailedLoadLeavesNoViewerAndTheShownPictureKeepsItsName()
        {
            string bad = Path.Combine(dir_, "bad.jpg");
            // confirm_ is static and shared by every viewer, so the finally block restores it even
            // when an assertion fails.
            ImageViewer.confirm_ = false;
            try
            {
                using (var form = new TestForm1())
                {
                    form.Show();
                    Item(form, "File", "New List").PerformClick();
                    ImagePicker picker = form.findAllPickers().Single();
                    // ClosingMessageBox returns the caption of the box it closes; a failed first
                    // load opens no viewer at all.
                    Assert.Equal("Load Failed", SavingTests.ClosingMessageBox(() => picker.SelectedItem = picker.ScanFile(bad)));
                    Assert.Empty(form.findAllViewers());
                    picker.SelectedItem = picker.ScanFile(Path.Combine(dir_, "o6.jpg"));
                    Assert.Equal("Load Failed", SavingTests.ClosingMessageBox(() => picker.SelectedItem = picker.ScanFile(bad)));
                    form.findCurrentViewer().Apply(new CountUp(), false);
                    picker.SelectedItem = picker.ScanFile(Path.Combine(dir_, "pat.png"));
                    // bad.jpg still holds its text, so the edited picture was not written under
                    // the failed file's name.
                    Assert.Equal("not an image", File.ReadAllText(bad));
                    form.findCurrentViewer().FindForm().Close();
                    picker.FindForm().Close();
                }
            }
            finally
            {
                ImageViewer.confirm_ = true;
            }
        }
    }
}
