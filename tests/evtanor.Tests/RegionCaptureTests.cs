/*
 * Drives Main and RegionImageWindow through reflection, calling their private mouse and key
 * handlers directly and reading their private fields instead of sending real input. A Windows
 * Forms timer, made per test instance, closes every open form other than those two types every 100
 * ms. Tests run one at a time because they share Application.OpenForms, files on disk and the
 * process-wide default web proxy. The upload tests aim that proxy at a loopback port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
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
                // The list is copied with ToArray first because closing a form removes it from
                // Application.OpenForms during the loop.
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

        /// <summary>
        /// GetField returns null for a misspelled name, which then surfaces here as a
        /// NullReferenceException.
        /// </summary>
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
            // Simulates one left press at (x, y) with the picture box as sender. Two such presses
            // make one selection.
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

            // Single() fails unless exactly one capture window is open, so it also checks that the
            // click opened just one.
            var window = Application.OpenForms.OfType<RegionImageWindow>().Single();
            Assert.True(window.Visible);
            Assert.NotNull(((PictureBox)Field(window, "pbRegion")).Image);
            Assert.True((bool)Field(window, "autosave"));
        }

        [Fact]
        public void TwoClicksWriteSelectionAndShowItsSize()
        {
            var window = OpenCapture(false);
            var filename = (string)Field(window, "filename");
            File.Delete(filename);
            var pb = Field(window, "pbRegion");

            // a right click starts no selection, so moving on draws nothing
            Call(window, "pbRegion_MouseDown", pb, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            Call(window, "pbRegion_MouseMove", pb, new MouseEventArgs(MouseButtons.None, 0, 20, 20, 0));
            // Corners (10,10) and (60,40) give width 60 − 10 = 50 and height 40 − 10 = 30, which
            // match both the label and the saved bitmap.
            Click(window, 10, 10);
            Click(window, 60, 40);
            Assert.Equal("X: 50, Y: 30", ((Label)Field(window, "lblDimensions")).Text);
            using (var image = new System.Drawing.Bitmap(filename))
                Assert.Equal(new System.Drawing.Size(50, 30), image.Size);

            File.Delete(filename);
            // Reversed corners, with the second point above and to the left of the first, must not
            // write the file.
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
            // Files already in the folder are excluded, so only this selection's additions are
            // counted and deleted.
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

            // Each P press flips chkPorn, and Escape leaves the window not visible.
            Key(window, Keys.P);
            Assert.True(flag.Checked);
            Key(window, Keys.P);
            Assert.False(flag.Checked);
            Key(window, Keys.Escape);
            Assert.False(window.Visible);
        }

        // Stands in for the upload server, reached as the program's HTTP proxy: reads one
        // request, answers it with an error sentence and gives back the request as Latin-1 text.
        static string AnswerOnce(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var request = new StringBuilder();
                // Each byte becomes one char, which is Latin-1 decoding. This lets the binary PNG
                // bytes in the body compare equal to the file decoded as ISO-8859-1.
                while (!request.ToString().EndsWith("\r\n\r\n"))
                    request.Append((char)stream.ReadByte());
                // HttpWebRequest by default sends Expect: 100-continue on a POST and may wait for
                // this reply before sending the body. The 25 is the byte length of this line.
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                // Substring(15) drops "Content-Length:". int.Parse accepts the leading space and
                // the trailing \r as white space.
                var length = int.Parse(request.ToString().Split('\n').First(h => h.StartsWith("Content-Length:")).Substring(15));
                for (int i = 0; i < length; i++)
                    request.Append((char)stream.ReadByte());
                // The Content-Length of 21 matches the 21-character sentence in the body.
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 21\r\n\r\nNo file was uploaded.");
                stream.Write(response, 0, response.Length);
                return request.ToString();
            }
        }

        [Fact]
        public async Task UploadPostsSelectionWithFlag()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var previousProxy = WebRequest.DefaultWebProxy;
            // Through a proxy, the request line carries the absolute target URL, which the first
            // assertion checks.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            try
            {
                var server = Task.Run(() => AnswerOnce(listener));
                var window = OpenCapture(false);
                Click(window, 10, 10);
                Click(window, 60, 40);
                var png = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes((string)Field(window, "filename")));
                // P ticks the flag before U uploads, so the pg part is expected to carry Yes.
                Key(window, Keys.P);
                Key(window, Keys.U);

                var request = await server;
                Assert.StartsWith("POST http://upload.example/application/upload_api_app.php ", request);
                Assert.Contains("\r\nUser-Agent: AnonDesktopApp\r\n", request);
                // "boundary=" is 9 characters long, and the boundary runs to the end of the
                // Content-Type header line.
                var boundary = request.Substring(request.IndexOf("boundary=") + 9).Split('\r')[0];
                Assert.Contains("name=\"file\"; filename=\"images.png\"\r\nContent-Type: image/png\r\n\r\n" +
                    png + "\r\n--" + boundary, request);
                Assert.Contains("name=\"pg\"\r\n\r\nYes\r\n--" + boundary, request);
                Assert.EndsWith("--" + boundary + "--\r\n", request);
            }
            finally
            {
                // The default proxy is process-wide, so it is restored even when an assertion
                // fails.
                WebRequest.DefaultWebProxy = previousProxy;
                listener.Stop();
            }
        }

        [Fact]
        public void UploadNeedsThisWindowsSelectionAndSurvivesNoServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Stopping at once leaves a loopback port number with nothing listening on it, so the
            // upload's connection attempt fails.
            listener.Stop();
            var previousProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            try
            {
                var earlier = OpenCapture(false);
                Click(earlier, 10, 10);
                Click(earlier, 60, 40);
                var window = OpenCapture(false);
                // This window has no selection of its own, so U leaves it visible even though the
                // earlier window saved a selection.
                Key(window, Keys.U);
                Assert.True(window.Visible);

                Click(window, 10, 10);
                Click(window, 60, 40);
                // With a selection but no reachable server, U still hides the window and lets no
                // exception reach the test.
                Key(window, Keys.U);
                Assert.False(window.Visible);
            }
            finally
            {
                WebRequest.DefaultWebProxy = previousProxy;
            }
        }
    }
}
