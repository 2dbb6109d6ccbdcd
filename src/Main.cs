/*
 * Shows a small fixed-size window with a logo, a check box and a button. Clicking the button opens
 * a new RegionImageWindow and passes it whether the check box is ticked at that moment.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using evtanor.Properties;

namespace evtanor
{
    public class Main : Form
    {
        private PictureBox pbLogo;
        private CheckBox chkSave;
        private Button btnRegion;
        private System.ComponentModel.IContainer components = null;

        public Main()
        {
            InitializeComponent();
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
            this.pbLogo = new PictureBox();
            this.chkSave = new CheckBox();
            this.btnRegion = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // pbLogo
            // 
            this.pbLogo.Image = Resources.noborder_256;
            this.pbLogo.Location = new Point(12, 12);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new Size(128, 128);
            this.pbLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbLogo.TabIndex = 0;
            this.pbLogo.TabStop = false;
            // 
            // chkSave
            // 
            this.chkSave.AutoSize = true;
            this.chkSave.Location = new Point(156, 24);
            this.chkSave.Name = "chkSave";
            this.chkSave.Size = new Size(150, 17);
            this.chkSave.TabIndex = 1;
            this.chkSave.Text = "Keep a local copy";
            this.chkSave.UseVisualStyleBackColor = true;
            // 
            // btnRegion
            // 
            this.btnRegion.Location = new Point(156, 56);
            this.btnRegion.Name = "btnRegion";
            this.btnRegion.Size = new Size(150, 32);
            this.btnRegion.TabIndex = 2;
            this.btnRegion.Text = "Region Capture";
            this.btnRegion.UseVisualStyleBackColor = true;
            this.btnRegion.Click += new EventHandler(this.btnRegion_Click);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(320, 152);
            this.Controls.Add(this.pbLogo);
            this.Controls.Add(this.chkSave);
            this.Controls.Add(this.btnRegion);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Main";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "evtanor";
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnRegion_Click(object sender, EventArgs e)
        {
            // Each click creates a separate capture window. The check box is read only at click
            // time, so later changes do not reach windows that are already open.
            new RegionImageWindow(chkSave.Checked).Show();
        }
    }
}
