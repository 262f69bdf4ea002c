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
        public TestViewer(ImageDatabase db) : base(null, "viewer", db) { Size = new Size(100, 100); }
        public Bitmap Shown { get { return image_; } }
        public PointF CenterNow { get { return center_; } }
    }

    public unsafe class ViewingTests : IDisposable
    {
        // A 4x2 JPEG, white with a red pixel at the top left, EXIF orientation 6 and make "TestCam".
        const string Jpeg6 = "/9j/4QB2RXhpZgAATU0AKgAAAAgABgEPAAIAAAAIAAAAVgESAAMAAAABAAYAAAEaAAUAAAABAAAAXgEbAAUAAAABAAAAZgEoAAMAAAABAAIAAAITAAMAAAABAAEAAAAAAABUZXN0Q2FtAAAAAEgAAAABAAAASAAAAAH/2wBDAAMCAgICAgMCAgIDAwMDBAYEBAQEBAgGBgUGCQgKCgkICQkKDA8MCgsOCwkJDRENDg8QEBEQCgwSExIQEw8QEBD/2wBDAQMDAwQDBAgEBAgQCwkLEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBD/wAARCAACAAQDAREAAhEBAxEB/8QAFAABAAAAAAAAAAAAAAAAAAAACf/EABoQAAMBAQEBAAAAAAAAAAAAAAECBAMFABH/xAAVAQEBAAAAAAAAAAAAAAAAAAACA//EABsRAQEBAAMBAQAAAAAAAAAAAAECAwARIQQx/9oADAMBAAIRAxEAPwBS+fz4OTBNy+XFhHFHik800+a55Y5IoVERFACqAAAAPgAAHjETEkydB+HK776/VrW+9NXStUqqr2qvqr6r6vP/2Q==";
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "neglight-view-" + Guid.NewGuid().ToString("N"));
        readonly ImageDatabase db_ = new ImageDatabase();

        public ViewingTests()
        {
            Directory.CreateDirectory(dir_);
            using (var bm = new Bitmap(2, 2))
            {
                bm.SetPixel(0, 0, Color.FromArgb(255, 255, 0, 0));
                bm.SetPixel(1, 0, Color.FromArgb(255, 0, 255, 0));
                bm.SetPixel(0, 1, Color.FromArgb(255, 0, 0, 255));
                bm.SetPixel(1, 1, Color.FromArgb(128, 255, 255, 255));
                bm.Save(Path.Combine(dir_, "pat.png"), ImageFormat.Png);
                bm.Save(Path.Combine(dir_, "pat.GIF"), ImageFormat.Gif);
            }
            File.WriteAllBytes(Path.Combine(dir_, "o6.jpg"), Convert.FromBase64String(Jpeg6));
            File.WriteAllText(Path.Combine(dir_, "notes.txt"), "not an image");
            File.WriteAllText(Path.Combine(dir_, "bad.jpg"), "not an image");
        }

        public void Dispose()
        {
            db_.Dispose();
            Directory.Delete(dir_, true);
        }

        static ushort[] Pixel(RawLayer* l, int x, int y)
        {
            ushort* p = (ushort*)(l->target_ + y * l->width_ + x);
            return new[] { p[0], p[1], p[2], p[3] };
        }

        static void Free(RawLayer* l)
        {
            Module1.ow(l);
            Module1.delete(l);
        }

        [Fact]
        public void PngDecodesToSixteenBitPixels()
        {
            RawLayer* l = db_.LoadFile(db_.AddToDatabase(Path.Combine(dir_, "pat.png")));
            Assert.Equal(2, l->width_);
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
            Assert.Equal(2, l->width_);
            Assert.Equal(4, l->height_);
            Assert.True(Pixel(l, 1, 0)[1] < 30000);
            Assert.Equal(6u, l->props_.get(274));
            Assert.Equal("TestCam", f.cameramake);
            Assert.Equal(6, f.orientation);
            Free(l);
        }
    }
}
