/*
 * Exercises the image list against real files. Each test gets a fresh temp directory, database,
 * form and a docked picker that is shown on screen, and Dispose removes them all. Add writes a 3x2
 * one-colour PNG if none exists and scans it into the list, which also selects it. File operations
 * therefore act on everything added so far, unless a test sets SelectedItem. Keys reach the picker
 * through its key-command method, and Type fills the text box that a key opens and commits it with
 * Enter.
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
    public class ImageListTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's directory apart from every other run.
        /// </summary>
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "neglight-list-" + Guid.NewGuid().ToString("N"));
        readonly ImageDatabase db_ = new ImageDatabase();
        readonly Form form_ = new Form();
        readonly ImagePicker picker_;

        public ImageListTests()
        {
            Directory.CreateDirectory(dir_);
            // confirm_ is static, so it stays off for every picker created afterwards, and
            // operations run without a confirmation prompt.
            ImagePicker.confirm_ = false;
            picker_ = new ImagePicker(null, db_, "list");
            picker_.Dock = DockStyle.Fill;
            form_.Size = new Size(800, 400);
            form_.Controls.Add(picker_);
            form_.Show();
        }

        public void Dispose()
        {
            // Disposes the form first, which disposes the picker, then the database. The recursive
            // delete also clears subfolders such as Trash and to.
            form_.Dispose();
            db_.Dispose();
            Directory.Delete(dir_, true);
        }

        // A small PNG of one colour, added to the list (and so to the selection).
        ImagePickerLine Add(string name, Color c)
        {
            string path = Path.Combine(dir_, name);
            // An existing file is left alone, so a copy made beforehand keeps its content.
            if (!File.Exists(path))
            {
                // Needed for names with a folder, such as z/a.png.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var bm = new Bitmap(3, 2))
                {
                    using (var g = Graphics.FromImage(bm)) g.Clear(c);
                    bm.Save(path, ImageFormat.Png);
                }
            }
            ImagePickerLine l = picker_.ScanFile(path);
            // Refresh repaints synchronously before the test goes on.
            picker_.Refresh();
            return l;
        }

        static unsafe void Load(ImageDatabase db, ImageFile f)
        {
            // The layer is freed at once; only the database's side effects matter, such as its hit
            // count.
            RawLayer* l = db.LoadFile(f);
            Module1.RawLayerRelease(l);
            Module1.delete(l);
        }

        static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        void Key(Keys k)
        {
            picker_.ImagePicker_KeyCommand(new KeyCommandArgs((int)k));
        }

        // Types the text into the box a key opened and presses Enter.
        void Type(Keys k, string text)
        {
            Key(k);
            TextBox box = picker_.Controls.OfType<TextBox>().Single();
            box.Text = text;
            // Enter is sent as '\r' to commit; afterwards the box must be gone.
            Raise(box, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.Empty(picker_.Controls.OfType<TextBox>());
        }

        [Fact]
        public void CopyAndMoveChangeTheDiskAndTheList()
        {
            string to = Directory.CreateDirectory(Path.Combine(dir_, "to")).FullName;
            ImagePickerLine a = Add("a.png", Color.Red);
            ImagePickerLine b = Add("b.png", Color.Blue);
            File.Copy(Path.Combine(dir_, "a.png"), Path.Combine(to, "a.png"));

            // a and b are both selected. a.png already exists in the target, so its copy becomes
            // a_1.png. The list grows to 4 and the selection moves to an item in the target.
            picker_.CopySelectedTo(to);
            Assert.Equal(4, picker_.Count);
            Assert.True(File.Exists(Path.Combine(dir_, "a.png")) && File.Exists(Path.Combine(to, "b.png")));
            Assert.True(File.Exists(Path.Combine(to, "a_1.png")));
            Assert.Equal(to, picker_.SelectedItem.file_.Directory);

            picker_.SelectedItem = a;
            // a_1.png is taken, so the move picks a_2.png. The same ImageFile is updated in place
            // and stays under the new path in the database, while b keeps its old path.
            picker_.MoveSelectedTo(to);
            Assert.Equal(Path.Combine(to, "a_2.png"), a.file_.fullname);
            Assert.False(File.Exists(Path.Combine(dir_, "a.png")));
            Assert.Same(a.file_, db_.AddToDatabase(Path.Combine(to, "a_2.png")));
            Assert.Equal(Path.Combine(dir_, "b.png"), b.file_.fullname);
        }

        [Fact]
        public void PurgeTrashesOnlyTheMarkedFiles()
        {
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points the trash at dir_/Trash; the old value is restored in finally.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir_);
            try
            {
                ImagePickerLine a = Add("a.png", Color.Red);
                ImagePickerLine b = Add("b.png", Color.Blue);
                picker_.SelectedItem = a;
                // Delete only marks the file as trashed, and UndeleteDeleted clears the mark;
                // nothing leaves the disk until PurgeDeleted runs.
                Key(Keys.Delete);
                Assert.True(a.file_.trashed);
                picker_.UndeleteDeleted();
                Assert.False(a.file_.trashed);
                picker_.SelectedItem = a;
                Key(Keys.Delete);

                // Moves only the marked file to Trash/files, writes a .trashinfo file that records
                // its old path, drops its line, marks it bad, and re-keys the database entry to
                // the trash path.
                picker_.PurgeDeleted();
                Assert.Equal(1, picker_.Count);
                Assert.True(a.file_.bad && !b.file_.bad);
                Assert.False(File.Exists(Path.Combine(dir_, "a.png")));
                Assert.True(File.Exists(Path.Combine(dir_, "b.png")));
                Assert.True(File.Exists(Path.Combine(dir_, "Trash", "files", "a.png")));
                Assert.Contains("Path=" + Path.Combine(dir_, "a.png"),
                                File.ReadAllText(Path.Combine(dir_, "Trash", "info", "a.png.trashinfo")));
                Assert.Equal(Path.Combine(dir_, "Trash", "files", "a.png"), a.file_.fullname);
                Assert.Same(a.file_, db_[a.file_.fullname]);
                Assert.False(db_.ContainsKey(Path.Combine(dir_, "a.png")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }

        [Fact]
        public void DuplicatesKeepTheOldestOfThreeEqualFiles()
        {
            ImagePickerLine a = Add("a.png", Color.Red);
            File.Copy(Path.Combine(dir_, "a.png"), Path.Combine(dir_, "copy.png"));
            ImagePickerLine copy = Add("copy.png", Color.Red);
            File.Copy(Path.Combine(dir_, "a.png"), Path.Combine(dir_, "copy2.png"));
            ImagePickerLine copy2 = Add("copy2.png", Color.Red);
            ImagePickerLine b = Add("b.png", Color.Blue);
            // Write time decides, not the order of adding: a gets the oldest time, copy2 the
            // middle one and copy the newest.
            a.file_.writetime = (ulong)new DateTime(2020, 1, 1).ToFileTime();
            copy.file_.writetime = (ulong)new DateTime(2024, 1, 1).ToFileTime();
            copy2.file_.writetime = (ulong)new DateTime(2022, 1, 1).ToFileTime();

            // Only the two newer equal files are trashed; b has other content and is kept.
            picker_.DeleteDuplicates();
            Assert.True(copy.file_.trashed && copy2.file_.trashed);
            Assert.False(a.file_.trashed || b.file_.trashed);
            Assert.Equal(a.file_.hash, copy.file_.hash);

            // Two files that don't exist must not compare as equal, so missing files are not
            // treated as duplicates of each other.
            var gone = new DuplicateFinder(new ImageFile { fullname = Path.Combine(dir_, "none1.png") });
            Assert.NotEqual(0, gone.CompareTo(new DuplicateFinder(new ImageFile { fullname = Path.Combine(dir_, "none2.png") })));
        }

        [Fact]
        public void ExifDatesParseAndMalformedOnesAreRefused()
        {
            var f = new ImageFile { datetimeorig = "2024:05:01 10:00:10" };
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 10), f.GetGroupingTime());
            // Refused cases: dashes, blanks, a day that doesn't exist, a blank minute and a
            // cut-short string. Each gives DateTime.MinValue.
            foreach (string bad in new[] { "2024-05-01 10:00:10", "    :  :     :  :  ", "2024:02:30 10:00:10", "2024:05:01 10:  :10", "2024:05" })
            {
                f.datetimeorig = bad;
                Assert.Equal(DateTime.MinValue, f.GetGroupingTime());
            }
        }

        [Fact]
        public void AHeaderClickSortsAndASecondReverses()
        {
            ImagePickerLine b = Add("b.png", Color.Blue);
            ImagePickerLine a = Add("z/a.png", Color.Red);
            // Before any click, b is at index 0 and a at index 1.
            Assert.Equal(new[] { 1, 0 }, new[] { a.index_, b.index_ });
            Rectangle cr = picker_.ContentRectangle;
            Action click = () =>
            {
                // Press and release 30 px right of the content's left edge and 5 px above its top,
                // which is in the header row.
                Raise(picker_, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, cr.X + 30, cr.Y - 5, 0));
                Raise(picker_, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, cr.X + 30, cr.Y - 5, 0));
                picker_.Refresh();
            };
            click();
            // The first click sorts by that column, which puts a before b; the second click
            // reverses the order.
            Assert.Equal(new[] { 0, 1 }, new[] { a.index_, b.index_ });
            click();
            Assert.Equal(new[] { 1, 0 }, new[] { a.index_, b.index_ });

            // Letters of either case and other characters by one rule: '_' before any letter.
            ImagePickerLine u = Add("_.png", Color.Green);
            ImagePickerLine ab = Add("Ab.png", Color.Green);
            ImagePickerLine aa = Add("aa.png", Color.Green);
            // The order is still descending from the second click. Ab sorts before aa, so case
            // does not split letters, and _ comes last, which means it sorts before every letter
            // in ascending order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new[] { b.index_, ab.index_, aa.index_, a.index_, u.index_ });
        }

        [Fact]
        public void TagsNamesAndGroupsThroughTheKeys()
        {
            ImagePickerLine a = Add("a.png", Color.Red);
            ImagePickerLine b = Add("b.png", Color.Blue);
            // Key 2 opens a text box whose text goes into user2 of every selected file, here a and
            // b.
            Type(Keys.D2, "beach");
            Assert.Equal("beach", db_.AddToDatabase(Path.Combine(dir_, "a.png")).user2);
            Assert.Equal("beach", db_.AddToDatabase(Path.Combine(dir_, "b.png")).user2);

            picker_.SelectedItem = a;
            ImageFile f = a.file_;
            Load(db_, f);
            // N renames the selected file. The same ImageFile moves to the new path, and a reload
            // counts as a database hit.
            Type(Keys.N, "sun.png");
            Assert.True(File.Exists(Path.Combine(dir_, "sun.png")) && !File.Exists(Path.Combine(dir_, "a.png")));
            Assert.Same(f, db_.AddToDatabase(Path.Combine(dir_, "sun.png")));
            uint hits = db_.hits_;
            Load(db_, f);
            Assert.Equal(hits + 1, db_.hits_);

            ImagePickerLine c = Add("c.png", Color.Green);
            // a and b are 20 seconds apart and c is an hour later. G from b makes b primary, a
            // secondary and leaves c unselected.
            a.file_.datetimeorig = "2024:05:01 10:00:00";
            b.file_.datetimeorig = "2024:05:01 10:00:20";
            c.file_.datetimeorig = "2024:05:01 11:00:00";
            picker_.SelectedItem = b;
            Key(Keys.G);
            Assert.Equal(new[] { SelectionState.Secondary, SelectionState.Primary, SelectionState.None },
                         new[] { a.select_, b.select_, c.select_ });
        }
    }
}
