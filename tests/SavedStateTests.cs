/*
 * Saves the main form's open pickers, viewers and settings to an XML state file, then loads that
 * file into a fresh TestForm1 and checks what comes back. Each test instance works in its own
 * temporary folder holding a blank 300x200 PNG, which is deleted with everything in it on Dispose.
 * The floating windows of every form are closed before the form is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using light;
using Xunit;

namespace light.Tests
{
    public class SavedStateTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart.
        /// </summary>
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "neglight-state-" + Guid.NewGuid().ToString("N"));

        public SavedStateTests()
        {
            Directory.CreateDirectory(dir_);
            using (var bm = new Bitmap(300, 200))
                bm.Save(Path.Combine(dir_, "pic.png"), ImageFormat.Png);
        }

        public void Dispose()
        {
            Directory.Delete(dir_, true);
        }

        /// <summary>
        /// Pickers and viewers live in floating forms of their own; closing those forms ends them.
        /// </summary>
        static void CloseWindows(Form1 form)
        {
            foreach (var c in form.findAllPickers().Cast<FocusableControl>().Concat(form.findAllViewers()))
                c.FindForm().Close();
        }

        [Fact]
        public void ListsViewersAndTagsComeBackAndMissingFilesAreSkipped()
        {
            string pic = Path.Combine(dir_, "pic.png"), state = Path.Combine(dir_, "neglight.xml");
            using (var form = new TestForm1())
            {
                ImagePicker picker = form.createPicker();
                MainForm.MakeFloater(picker);
                picker.ScanFile(pic).file_.set_UserTag(0, "tagged");
                ImageViewer viewer = form.createViewer();
                MainForm.MakeFloater(viewer);
                viewer.loadFile(pic, true);
                viewer.ResizeMode = ResizeModeList.Zoom200;
                new ImageViewerSetPosition(PositionList.RightBottom).perform(viewer);
                ImageViewer fitted = form.createViewer();
                MainForm.MakeFloater(fitted);
                fitted.loadFile(pic, true);
                fitted.ResizeMode = ResizeModeList.FitWindow;
                fitted.FindForm().ClientSize = new Size(300, 300);
                // A 300x200 image fits a 300x300 window without scaling, so fit mode shows 100%.
                Assert.Equal("pic.png (100%)", fitted.GetFormTitle());
                form.Save(state);
                // A save that fails keeps the last good state and does not throw.
                string good = File.ReadAllText(state);
                form.imageData_[pic].set_UserTag(0, "\uD83D");    // half an emoji: no XML can hold it
                // The failing save shows a message box titled XML Serialization Error, which
                // ClosingMessageBox closes.
                Assert.Equal("XML Serialization Error", SavingTests.ClosingMessageBox(() => form.Save(state)));
                Assert.Equal(good, File.ReadAllText(state));
                // Saving into a folder that does not exist gives the same error title.
                Assert.Equal("XML Serialization Error", SavingTests.ClosingMessageBox(() => form.Save(Path.Combine(dir_, "gone", "neglight.xml"))));
                CloseWindows(form);
            }
            using (var form = new TestForm1())
            {
                // The file loaded here still holds the tag "tagged", because the bad tag never
                // reached it.
                form.LoadFrom(state);
                Assert.Equal(1, form.findAllPickers().Single().Count);
                Assert.Equal("tagged", form.imageData_[pic].user1);
                ImageViewer viewer = form.findAllViewers().Single(v => v.GetFormTitle() == "pic.png (200%)");
                Assert.Equal("pic.png (100%)", form.findAllViewers().Single(v => v != viewer).GetFormTitle());
                // RightBottom left the centre at the right edge of its allowed range, and that
                // position comes back.
                Assert.Equal(viewer.CenterLimitRectangle.Right, viewer.Center.X);
                CloseWindows(form);
            }
            // With the image gone, the picker loads no entries and each viewer comes back empty,
            // named (no image).
            File.Delete(pic);
            using (var form = new TestForm1())
            {
                form.LoadFrom(state);
                Assert.Equal(0, form.findAllPickers().Single().Count);
                Assert.All(form.findAllViewers(), v => Assert.Equal("(no image)", v.Name));
                CloseWindows(form);
            }
        }

        [Fact]
        public void AnOptionsColourReachesTheOpenListAndTheSavedFile()
        {
            Color before = MyStyle.PickerBackColor;
            string state = Path.Combine(dir_, "neglight.xml");
            using (var form = new TestForm1())
            {
                ImagePicker picker = form.createPicker();
                // Colour slot 1 is the picker background, and the change reaches the open picker
                // at once.
                new OptionsForm(form).SetColor(1, Color.FromArgb(1, 2, 3));
                Assert.Equal(Color.FromArgb(1, 2, 3), picker.BackColor);
                form.Save(state);
                // The static is put back before loading, so only the file can restore the colour.
                MyStyle.PickerBackColor = before;
                form.LoadFrom(state);
                Assert.Equal(Color.FromArgb(1, 2, 3), MyStyle.PickerBackColor);
            }
            // MyStyle is static, so the old colour is restored for other tests.
            MyStyle.PickerBackColor = before;
        }
    }
}
