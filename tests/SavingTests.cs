/*
 * Loads, saves and edits images through ImageDatabase and viewers, working in a temporary folder
 * per test that holds o6.jpg, written from ViewingTests.Jpeg6. The saved format follows the file
 * extension: .nlt gives back exact pixels and properties, .jpg is lossy, and .txt is refused.
 * Layers from LoadFile or Module1 are freed here with RawLayerRelease and then delete. Message
 * boxes raised by the code under test are closed by a timer in ClosingMessageBox, so the tests do
 * not block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using light;
using Xunit;

namespace light.Tests
{
    // A viewer with its image and undo steps opened for the tests.
    class UndoViewer : ImageViewer
    {
        /// <summary>
        /// No parent and a 100x100 size; the database is the one the test passes in.
        /// </summary>
        public UndoViewer(ImageDatabase db) : base(null, "viewer", db) { Size = new Size(100, 100); }
        public unsafe RawLayer* Raw { get { return raw_; } }
        public bool Modified { get { return modified_; } }
    }

    // Counts up the green of the first pixel: one change per Apply.
    unsafe class CountUp : ImageTransform
    {
        /// <summary>
        /// Adds one to the green of the first pixel, its second ushort, and returns the same layer.
        /// </summary>
        public RawLayer* perform(RawLayer* l) { ((ushort*)l->target_)[1]++; return l; }
    }

    public unsafe class SavingTests : IDisposable
    {
        // An 8x8 white JPEG with make "T" and a 4x3 blue EXIF thumbnail.
        const string Thumbed = "/9j/4AAQSkZJRgABAQAAAQABAAD/4QHeRXhpZgAATU0AKgAAAAgABQEPAAIAAAACVAAAAAEaAAUAAAABAAAASgEbAAUAAAABAAAAUgEoAAMAAAABAAEAAAITAAMAAAABAAEAAAAAAFoAAAABAAAAAQAAAAEAAAABAAYBAwADAAAAAQAGAAABGgAFAAAAAQAAAKgBGwAFAAAAAQAAALABKAADAAAAAQACAAACAQAEAAAAAQAAALgCAgAEAAAAAQAAAR4AAAAAAAAASAAAAAEAAABIAAAAAf/Y/+AAEEpGSUYAAQEAAAEAAQAA/9sAQwADAgICAgIDAgICAwMDAwQGBAQEBAQIBgYFBgkICgoJCAkJCgwPDAoLDgsJCQ0RDQ4PEBAREAoMEhMSEBMPEBAQ/9sAQwEDAwMEAwQIBAQIEAsJCxAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQ/8AAEQgAAwAEAwERAAIRAQMRAf/EABQAAQAAAAAAAAAAAAAAAAAAAAn/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABgn/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwA91Uwd/9n/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/wAALCAAIAAgBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAACf/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AVN//2Q==";
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart.
        /// </summary>
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "neglight-save-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Disposed together with the folder in Dispose.
        /// </summary>
        readonly ImageDatabase db_ = new ImageDatabase();

        public SavingTests()
        {
            Directory.CreateDirectory(dir_);
            File.WriteAllBytes(Path.Combine(dir_, "o6.jpg"), Convert.FromBase64String(ViewingTests.Jpeg6));
        }

        public void Dispose()
        {
            db_.Dispose();
            Directory.Delete(dir_, true);
        }

        RawLayer* Load(string name)
        {
            // Registers the file and loads it; the caller frees the returned layer.
            return db_.LoadFile(db_.AddToDatabase(Path.Combine(dir_, name)));
        }

        void Save(RawLayer* l, string name)
        {
            // The ImageFile carries only the full name, whose extension sets the output format.
            db_.SaveFile(new ImageFile { fullname = Path.Combine(dir_, name) }, l, 95);
        }

        /// <summary>
        /// Copies n bytes of native memory into an array so they can be compared with Assert.Equal.
        /// </summary>
        static byte[] Bytes(void* p, int n)
        {
            byte[] a = new byte[n];
            Marshal.Copy((IntPtr)p, a, 0, n);
            return a;
        }

        static void Free(RawLayer* l)
        {
            Module1.RawLayerRelease(l);
            Module1.delete(l);
        }

        // Closes the message box that the action shows; its title, or null when none came.
        internal static string ClosingMessageBox(Action action)
        {
            string seen = null;
            // A Windows Forms timer ticks on the UI thread, and a modal message box runs its own
            // message loop, so the tick fires while action is still blocked inside the box.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => {
                // The open forms are copied first, since closing one changes the collection; every
                // modal form is closed, and the last title seen is returned.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.Modal) { seen = f.Text; f.Close(); }
            };
            timer.Start();
            action();
            timer.Stop();
            return seen;
        }

        [Fact]
        public void NltGivesBackTheExactPixelsAndProperties()
        {
            RawLayer* l = Load("o6.jpg");
            ((ushort*)l->target_)[5] = 12345;
            // Index 5 is the green of pixel 1, changed so the saved pixels are not just the
            // decoded JPEG.
            Save(l, "x.nlt");
            ImageFile f = db_.AddToDatabase(Path.Combine(dir_, "x.nlt"));
            RawLayer* m = db_.LoadFile(f);
            Assert.Equal(new[] { l->width_, l->height_ }, new[] { m->width_, m->height_ });
            // Each pixel is 8 bytes, and the reloaded buffer must match byte for byte.
            Assert.Equal(Bytes(l->target_, l->width_ * l->height_ * 8), Bytes(m->target_, m->width_ * m->height_ * 8));
            Assert.Equal(l->props_.count_, m->props_.count_);
            for (int i = 0; i < l->props_.count_; i++)
            {
                RawLayerProperty* p = l->props_.list_ + i, q = m->props_.list_ + i;
                Assert.Equal(new[] { p->tag_, p->type_, p->value1_ }, new[] { q->tag_, q->type_, q->value1_ });
                Assert.Equal(Bytes(p->value_, p->length_), Bytes(q->value_, q->length_));
            }
            // EXIF tag 274, the orientation, reads back as 1.
            Assert.Equal(1u, m->props_.get(274));
            // Loading the file also fills in the ImageFile's camera make.
            Assert.Equal("TestCam", f.cameramake);
            Free(l);
            Free(m);
        }

        [Fact]
        public void JpegKeepsSizeColourAndCameraMakeAndIsNotTurnedTwice()
        {
            RawLayer* l = Load("o6.jpg");
            Save(l, "x.jpg");
            ImageFile f = db_.AddToDatabase(Path.Combine(dir_, "x.jpg"));
            RawLayer* m = db_.LoadFile(f);
            // The reloaded JPEG is 2 wide and 4 high.
            Assert.Equal(2, m->width_);
            Assert.Equal(4, m->height_);
            // First pixel of the bottom row; JPEG is lossy, so near-white is checked as above
            // 55000 per channel.
            ushort* p = (ushort*)(m->target_ + 3 * m->width_);
            Assert.True(p[0] > 55000 && p[1] > 55000 && p[2] > 55000);
            Assert.Equal("TestCam", f.cameramake);
            // The saved file carries orientation 1, so pixels that were already upright are not
            // turned again on load.
            Assert.Equal(1, f.orientation);
            Free(l);
            Free(m);
        }

        [Fact]
        public void SavingOverACachedFileServesTheNewPicture()
        {
            RawLayer* old = Load("o6.jpg");
            // A 256-pixel-wide layer, unlike o6.jpg, so a stale cached copy would show.
            RawLayer* l = Module1.NewTestImage(3);
            Save(l, "o6.jpg");
            RawLayer* m = Load("o6.jpg");
            Assert.Equal(256, m->width_);
            // The database entry's width follows the new file too.
            Assert.Equal(256u, db_.AddToDatabase(Path.Combine(dir_, "o6.jpg")).width);
            // An unknown extension is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => Save(l, "x.txt"));
            Free(old);
            Free(l);
            Free(m);
        }

        [Fact]
        public void NewImageIsFilledWithTheColourAndHasNoFile()
        {
            using (var v = new UndoViewer(db_))
            {
                // Opaque red becomes 65535, 0, 0, 65535 in each 16-bit pixel.
                v.loadNewImage(new Size(3, 2), Color.FromArgb(255, 255, 0, 0));
                Assert.Equal(new[] { 3, 2 }, new[] { v.Raw->width_, v.Raw->height_ });
                ushort* p = (ushort*)v.Raw->target_;
                for (int i = 0; i < 6; i++)
                    Assert.Equal(new ushort[] { 65535, 0, 0, 65535 }, new[] { p[4 * i], p[4 * i + 1], p[4 * i + 2], p[4 * i + 3] });
                // A new image has no source file.
                Assert.Null(v.SourceFile);
            }
        }

        [Fact]
        public void UndoStepsBackThreeChangesAndRefusesTheFourth()
        {
            using (var v = new UndoViewer(db_))
            {
                v.loadNewImage(new Size(2, 2), Color.Black);
                // Four changes leave green at 4.
                for (int i = 0; i < 4; i++)
                    v.Apply(new CountUp(), false);
                for (int g = 3; g >= 1; g--)
                {
                    v.undo();
                    Assert.Equal(g, ((ushort*)v.Raw->target_)[1]);
                }
                // History holds three steps: the fourth undo shows Failed Undo and leaves green at
                // 1.
                Assert.Equal("Failed Undo", ClosingMessageBox(v.undo));
                Assert.Equal(1, ((ushort*)v.Raw->target_)[1]);
            }
        }

        [Fact]
        public void ThumbnailIsShownAndAFileWithoutOneIsReported()
        {
            File.WriteAllBytes(Path.Combine(dir_, "t.jpg"), Convert.FromBase64String(Thumbed));
            using (var v = new UndoViewer(db_))
            {
                v.thumbFrom(Path.Combine(dir_, "t.jpg"));
                // The layer is replaced by the 4x3 thumbnail, whose blue, index 2, is high.
                Assert.Equal(new[] { 4, 3 }, new[] { v.Raw->width_, v.Raw->height_ });
                Assert.True(((ushort*)v.Raw->target_)[2] > 50000);
                // o6.jpg has no thumbnail, so a No Thumbnail box shows and the 4-wide layer stays.
                Assert.Equal("No Thumbnail", ClosingMessageBox(() => v.thumbFrom(Path.Combine(dir_, "o6.jpg"))));
                Assert.Equal(4, v.Raw->width_);
            }
        }

        [Fact]
        public void ChangedTextPropertyMarksTheFormModified()
        {
            RawLayer* l = Load("o6.jpg");
            using (var form = new ImagePropForm(l))
            {
                // The property text boxes sit in the listpanel control.
                var boxes = form.Controls.Find("listpanel", false)[0].Controls.OfType<SmartTextBox>().ToArray();
                // The box showing 6 is read-only, while the camera make box can be edited.
                Assert.True(boxes.Single(b => b.Text == "6").ReadOnly);
                boxes.Single(b => b.Text == "TestCam").Text = "Other";
                // PerformClick does nothing on a button that cannot be selected, so the form is
                // shown first.
                form.Show();
                ((Button)form.Controls.Find("okbutton", false)[0]).PerformClick();
                Assert.True(form.modified_);
            }
            // OK writes the edit back to the layer: its first property is tag 271, the EXIF make,
            // now the ANSI string Other.
            Assert.Equal("Other", Marshal.PtrToStringAnsi((IntPtr)l->props_.list_[0].value_));
            Assert.Equal(271u, l->props_.list_[0].tag_);
            Free(l);
        }

        [Fact]
        public void ScreenCaptureOpensAViewerOfTheScreenSize()
        {
            using (var form = new TestForm1())
            {
                form.Show();
                // The menu handler is private, so it is invoked by reflection with no sender.
                typeof(Form1).GetMethod("screencapmen_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, EventArgs.Empty });
                ImageViewer v = form.findAllViewers().Single();
                Assert.Equal("Screen Capture", v.Name);
                // VirtualScreen spans all monitors, and the captured image has its size.
                Assert.Equal(SystemInformation.VirtualScreen.Size, v.GetImageSize(db_, false));
                v.FindForm().Close();
            }
        }
    }
}
