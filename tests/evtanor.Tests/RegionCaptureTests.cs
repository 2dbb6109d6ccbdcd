using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evtanor.Tests
{
    public class RegionCaptureTests : IDisposable
    {
        // Closes the modal message boxes that the capture window shows.
        readonly Timer closer = new Timer { Interval = 100 };

        public RegionCaptureTests()
        {
            closer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (!(f is Main) && !(f is RegionImageWindow))
                        f.Close();
            };
            closer.Start();
        }

        public void Dispose()
        {
            closer.Dispose();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                f.Dispose();
        }

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Call(object o, string name, params object[] args)
        {
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        static RegionImageWindow OpenCapture(bool save)
        {
            var window = new RegionImageWindow(save);
            window.Show();
            return window;
        }

        static void Click(RegionImageWindow window, int x, int y)
        {
            Call(window, "pbRegion_MouseDown", Field(window, "pbRegion"), new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        static void Key(RegionImageWindow window, Keys key)
        {
            Call(window, "RegionImageWindow_KeyDown", window, new KeyEventArgs(key));
        }

        [Fact]
        public void MainButtonOpensCaptureWithLocalCopyChoice()
        {
            var main = new Main();
            main.Show();
            ((CheckBox)main.Controls["chkSave"]).Checked = true;
            ((Button)main.Controls["btnRegion"]).PerformClick();

            var window = Application.OpenForms.OfType<RegionImageWindow>().Single();
            Assert.True(window.Visible);
            Assert.NotNull(((PictureBox)Field(window, "pbRegion")).Image);
            Assert.True((bool)Field(window, "s_autosave"));
        }

        [Fact]
        public void TwoClicksWriteSelectionAndShowItsSize()
        {
            var window = OpenCapture(false);
            var filename = (string)Field(window, "filename");
            File.Delete(filename);

            Click(window, 10, 10);
            Click(window, 60, 40);
            Assert.Equal("X: 50, Y: 30", ((Label)Field(window, "lblDimensions")).Text);
            using (var image = new System.Drawing.Bitmap(filename))
                Assert.Equal(new System.Drawing.Size(50, 30), image.Size);

            File.Delete(filename);
            Click(window, 60, 40);
            Click(window, 10, 10);
            Assert.False(File.Exists(filename));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LocalCopyLandsInImagesFolderOnlyWhenChosen(bool save)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MGN.XYZ Images");
            Directory.CreateDirectory(folder);
            var before = Directory.GetFiles(folder);
            var window = OpenCapture(save);

            Click(window, 10, 10);
            Click(window, 60, 40);
            var added = Directory.GetFiles(folder).Except(before).ToArray();
            foreach (var file in added)
                File.Delete(file);
            Assert.Equal(save ? 1 : 0, added.Length);
        }

        [Fact]
        public void EscHidesAndPTogglesFlag()
        {
            var window = OpenCapture(false);
            var flag = (CheckBox)Field(window, "chkPorn");

            Key(window, Keys.P);
            Assert.True(flag.Checked);
            Key(window, Keys.P);
            Assert.False(flag.Checked);
            Key(window, Keys.Escape);
            Assert.False(window.Visible);
        }
    }
}
