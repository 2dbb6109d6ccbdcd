/*
 * Captures the primary screen into a borderless, topmost, maximized window and lets the user mark
 * a rectangle with two left clicks. The marked area is cropped to a PNG in the application-data
 * folder, and the 'U' key uploads that PNG with a content flag. The Load handler hides the window,
 * grabs the screenshot and shows it in pbRegion. MouseDown and MouseMove share start, selectX/Y
 * and selectWidth/Height to track the selection. KeyDown reads the file that MouseDown wrote, so
 * an upload needs a finished selection first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using evtanor.Properties;

namespace evtanor
{
    public class RegionImageWindow : Form
    {
        bool autosave;
        // Selected region declarations
        bool start = false;
        /// <summary>
        /// Anchor of the selection in pbRegion client coordinates, set by the first left click.
        /// </summary>
        int selectX, selectY;
        /// <summary>
        /// Offsets from the anchor to the cursor; they are negative when the cursor moves up or
        /// left of the anchor.
        /// </summary>
        int selectWidth, selectHeight;
        public Pen selectPen;

		internal PictureBox pbRegion;
        private Panel pnlControls;
        private CheckBox chkPorn;
        private Button btnOK;
        private Label lblDimensions;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// When save is true, each crop is also kept in the "MGN.XYZ Images" folder under the
        /// Personal folder, besides the temp file.
        /// </summary>
        public RegionImageWindow(bool save)
        {
            InitializeComponent();
            autosave = save;
            MessageBox.Show("Click once to select a region, click again to confirm selection. Press 'P' to toggle " +
                "pornographic flag, and 'U' to upload. If you are not happy with your selection, just repeat the clicking " +
                "to reselect. 'ESC' will cancel it.", "Usage");
            // need to set the parent in order for it to draw onto the window...
            Point up = this.PointToScreen(lblDimensions.Location);
            // Converts the label's form-relative position to screen and then to pbRegion-relative
            // coordinates, so it keeps its place once reparented below.
            up = pbRegion.PointToClient(up);

            lblDimensions.Parent = pbRegion; // picturebox becomes transparent
            lblDimensions.Location = up;
            lblDimensions.BackColor = Color.Transparent;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RegionImageWindow));
            this.pbRegion = new PictureBox();
            this.pnlControls = new Panel();
            this.chkPorn = new CheckBox();
            this.btnOK = new Button();
            this.lblDimensions = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbRegion)).BeginInit();
            this.pnlControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbRegion
            // 
            this.pbRegion.Dock = DockStyle.Fill;
            this.pbRegion.Location = new Point(0, 0);
            this.pbRegion.Name = "pbRegion";
            this.pbRegion.Size = new Size(795, 456);
            this.pbRegion.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbRegion.TabIndex = 9;
            this.pbRegion.TabStop = false;
            this.pbRegion.MouseDown += new MouseEventHandler(this.pbRegion_MouseDown);
            this.pbRegion.MouseMove += new MouseEventHandler(this.pbRegion_MouseMove);
            // 
            // pnlControls
            // 
            this.pnlControls.Anchor = AnchorStyles.Bottom;
            this.pnlControls.BackColor = Color.Transparent;
            this.pnlControls.BorderStyle = BorderStyle.FixedSingle;
            this.pnlControls.Controls.Add(this.chkPorn);
            this.pnlControls.Controls.Add(this.btnOK);
            this.pnlControls.Location = new Point(221, 418);
            this.pnlControls.Name = "pnlControls";
            this.pnlControls.Size = new Size(353, 38);
            this.pnlControls.TabIndex = 10;
            this.pnlControls.Visible = false;
            // 
            // chkPorn
            // 
            this.chkPorn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.chkPorn.AutoSize = true;
            this.chkPorn.Font = new Font("Microsoft Sans Serif", 11F);
            this.chkPorn.Location = new Point(134, 7);
            this.chkPorn.Name = "chkPorn";
            this.chkPorn.Size = new Size(214, 22);
            this.chkPorn.TabIndex = 14;
            this.chkPorn.Text = "Flag image as pornographic.";
            this.chkPorn.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.AutoSize = true;
            this.btnOK.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnOK.BackColor = Color.Transparent;
            this.btnOK.FlatStyle = FlatStyle.Flat;
            this.btnOK.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnOK.ForeColor = Color.FromArgb(0, 109, 204);
            this.btnOK.Location = new Point(1, 2);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(127, 32);
            this.btnOK.TabIndex = 13;
            this.btnOK.Text = "Upload Region";
            this.btnOK.UseVisualStyleBackColor = false;
            // 
            // lblDimensions
            // 
            this.lblDimensions.BackColor = Color.Transparent;
            this.lblDimensions.Dock = DockStyle.Top;
            this.lblDimensions.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblDimensions.ForeColor = Color.Red;
            this.lblDimensions.Location = new Point(0, 0);
            this.lblDimensions.Name = "lblDimensions";
            this.lblDimensions.Size = new Size(795, 38);
            this.lblDimensions.TabIndex = 11;
            this.lblDimensions.Text = "X: Y:";
            this.lblDimensions.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // RegionImageWindow
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(795, 456);
            this.Controls.Add(this.lblDimensions);
            this.Controls.Add(this.pnlControls);
            this.Controls.Add(this.pbRegion);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "RegionImageWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "MGN.XYZ Region Capture - Click once to start selection, click again to finish.";
            this.TopMost = true;
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.RegionImageWindow_Load);
            this.KeyDown += new KeyEventHandler(this.RegionImageWindow_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pbRegion)).EndInit();
            this.pnlControls.ResumeLayout(false);
            this.pnlControls.PerformLayout();
            this.ResumeLayout(false);
        }

        void pbRegion_MouseMove(object sender, MouseEventArgs e)
        {
            if (pbRegion.Image == null)
                return;
            if (start)
            {
                // Refresh repaints the screenshot, erasing the outline drawn earlier through
                // CreateGraphics, so only the current rectangle stays visible.
                pbRegion.Refresh();
                selectWidth = e.X - selectX;
                selectHeight = e.Y - selectY;
                using (var g = pbRegion.CreateGraphics())
                    g.DrawRectangle(selectPen, selectX, selectY, selectWidth, selectHeight);
            }
        }
        /// <summary>
        /// Temp PNG path shared by MouseDown, which writes it, and KeyDown, which uploads it; Load
        /// deletes it at start.
        /// </summary>
        string filename = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\mgnxyztmpimage.png";
        void pbRegion_MouseDown(object sender, MouseEventArgs e)
        {
            // First click: a left button records the anchor and a fresh pen and starts the drag;
            // any other button only repaints.
            if (!start)
            {
                if (e.Button == MouseButtons.Left)
                {
                    selectX = e.X;
                    selectY = e.Y;
                    // The previous selection's pen is disposed before it is replaced.
                    if (selectPen != null)
                        selectPen.Dispose();
                    selectPen = new Pen(Color.Red,1);
                    start = true;
                }
                pbRegion.Refresh();
            }
            else
            {
                if (pbRegion.Image == null)
                    return;
                if (e.Button == MouseButtons.Left)
                {
                    pbRegion.Refresh();
                    selectWidth = e.X - selectX;
                    selectHeight = e.Y - selectY;
                    using (var g = pbRegion.CreateGraphics())
                        g.DrawRectangle(selectPen, selectX, selectY, selectWidth, selectHeight);
                    lblDimensions.Text = "X: " + selectWidth + ", Y: " + selectHeight;
                }
                // Any button ends the drag; after a non-left click, the size last set by MouseMove
                // is used for the crop.
                start = false;

                // For example, anchor (100,100) and release at (80,150) give width -20, so nothing
                // is written.
                if (selectWidth <= 0 || selectHeight <= 0) return; // no image

                var sourceRectangle = new Rectangle(selectX, selectY, selectWidth, selectHeight);
                // Scales the screenshot to pbRegion's size so that control-relative mouse
                // coordinates address pixels of source directly.
                var source = new Bitmap(pbRegion.Image, pbRegion.Width, pbRegion.Height);

                var target = new Bitmap(selectWidth, selectHeight);
                using (var g = Graphics.FromImage(target))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    // Copies sourceRectangle to the target's origin; for example, a selection at
                    // (100,50) sized 200×80 yields a 200×80 image of those pixels.
                    g.DrawImage(source, 0, 0, sourceRectangle, GraphicsUnit.Pixel);
                }
                source.Dispose();
                target.Save(filename);

                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MGN.XYZ Images");
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                if (autosave)
                {
                    // The file name is the current time's ToBinary value, a 64-bit integer.
                    target.Save(Path.Combine(directory, DateTime.Now.ToBinary() + ".png"));
                }
                target.Dispose();
            }
        }

        private void RegionImageWindow_Load(object sender, EventArgs e)
        {
			// The window is hidden before capturing so it does not appear in the screenshot; the
			// 500 ms pause gives the hide time to show on screen.
			Hide();
            File.Delete(filename); // only this window's selection is uploaded
            Thread.Sleep(500);
            // Only the primary screen is captured, at its full bounds from the origin.
            var bmpScreenshot = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            var gfxScreenshot = Graphics.FromImage(bmpScreenshot);
            gfxScreenshot.CopyFromScreen(0, 0, 0, 0, bmpScreenshot.Size);
            gfxScreenshot.Dispose();

            using (MemoryStream memory = new MemoryStream())
            {
                // The screenshot goes through a BMP-encoded memory stream, and a copy is handed to
                // pbRegion so the stream can be closed.
                bmpScreenshot.Save(memory, ImageFormat.Bmp);
                pbRegion.Size = new Size(this.Width, this.Height);
                using (var image = Image.FromStream(memory))
                    pbRegion.Image = new Bitmap(image); // no longer needs the stream
            }
            bmpScreenshot.Dispose();
            this.Show();
            this.Cursor = Cursors.Cross;
        }


        private void RegionImageWindow_KeyDown(object sender, KeyEventArgs e)
        {
            string pg;
            // Escape only hides the window; the form itself is not closed here.
            if (e.KeyCode == Keys.Escape)
            {
                this.Hide();
            }
            // 'P' flips the checkbox, whose state becomes "Yes" or "No" in the pg form field on
            // upload.
            if (e.KeyCode == Keys.P)
            {
                if (chkPorn.Checked)
                    chkPorn.Checked = false;
                else
                    chkPorn.Checked = true;
            }
            if (e.KeyCode == Keys.U)
            {
                if (chkPorn.Checked)
                    pg = "Yes";
                else
                    pg = "No";
                
                // Without a crop saved since Load, 'U' does nothing.
                if (!File.Exists(filename))
                    return;
                Hide();
                FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                byte[] bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, bytes.Length);
                fileStream.Close();
                var formData = new Dictionary<string, object>();
                // The multipart form carries the crop bytes as the "file" field and the flag as
                // "pg".
                formData.Add("file", new MultipartUpload.FileParameter(bytes, "images.png", "image/png"));
                formData.Add("pg", pg);
                string URL = "http://upload.example/application/upload_api_app.php";
                string UserAgent = "AnonDesktopApp";
                HttpWebResponse httpResponse;
                try
                {
                    httpResponse = MultipartUpload.MultipartFormDataPost(URL, UserAgent, formData);
                }
                catch (WebException ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
                StreamReader responseReader = new StreamReader(httpResponse.GetResponseStream());
                string responseURI = responseReader.ReadToEnd();
                httpResponse.Close();
                // A 25-character response is treated as an image id and opened in the default
                // browser; any other text is shown in a message box.
                if (responseURI.Length == 25)
                {
                    Process.Start("http://upload.example/image/" + responseURI);
                }
                else
                {
                    MessageBox.Show(responseURI);
                }
            }
        }
    }
}
