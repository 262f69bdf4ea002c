/*
 * Drives the main window and its dialogs through xUnit, reaching protected members through a
 * subclass and protected event handlers through reflection, so the tests run without user input.
 * The assembly attribute turns off parallel runs for every test in the assembly, so forms from
 * different tests never exist at the same time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using light;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace light.Tests
{
    // Form1 with its protected parts opened for the tests.
    class TestForm1 : Form1
    {
        /// <summary>
        /// Each member only forwards to a protected member of Form1, so the tests see the same menu
        /// strip, quick-button array and state saving that the window itself uses.
        /// </summary>
        public MenuStrip Menus { get { return menuStrip_; } }
        public Button[] QuickButtons { get { return quickbuttons_; } }
        public void Save(string f) { SaveState(f); }
        public void LoadFrom(string f) { LoadState(f); }
    }

    public class MainWindowTests
    {
        /// <summary>
        /// Looks up a non-public instance method of Control by name and invokes it, so the
        /// control's own handlers run as if the event had arrived. A wrong name makes GetMethod
        /// return null, and the call then throws.
        /// </summary>
        static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        [Fact]
        public void MainWindowHasItsMenusAndQuickButtons()
        {
            using (var form = new TestForm1())
            {
                Assert.Equal("Negative Light", form.Text);
                // Assert.Equal compares the arrays element by element, so a reordered menu fails
                // just as a renamed one does.
                Assert.Equal(new[] { "File", "Resize", "Position", "Mouse", "Tools", "Bookmarks", "Effects", "Help" },
                             form.Menus.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
                Assert.Equal(7, form.QuickButtons.Length);
                Assert.NotNull(form.Icon);
            }
        }

        [Fact]
        public void AboutClosesOnAClickOnItsText()
        {
            var about = new AboutDlg();
            about.Show();
            // Single throws unless the about box has exactly one direct Label child, so the click
            // lands on that text.
            Raise(about.Controls.OfType<Label>().Single(), "OnClick", EventArgs.Empty);
            // Either way of closing passes: the form may be disposed or only hidden.
            Assert.True(about.IsDisposed || !about.Visible);
        }

        [Fact]
        public void NewListOpensAnEmptyListInItsOwnWindow()
        {
            using (var form = new TestForm1())
            {
                form.Show();
                // The handler is private to Form1, so it is looked up on Form1 rather than on the
                // subclass; it is called with a null sender.
                typeof(Form1).GetMethod("newlistmen_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, EventArgs.Empty });
                // Single also proves that exactly one picker was opened.
                ImagePicker picker = form.findAllPickers().Single();
                Form window = picker.FindForm();
                Assert.NotSame(form, window);
                Assert.True(window.Visible);
                Assert.Equal("Image Picker", picker.GetFormTitle());
                // A move and then a press over the new, empty list must not throw.
                Raise(picker, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 40, 40, 0));
                Raise(picker, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, 40, 0));
                // The picker's window is closed here because it is not the form that the using
                // block disposes.
                window.Close();
            }
        }
    }
}
