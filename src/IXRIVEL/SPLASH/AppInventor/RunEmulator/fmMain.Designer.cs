using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace IXRIVEL.SPLASH.AppInventor.RunEmulator
{
	partial class fmMain 
	{
		/// <summary>
		/// Designer variable used to keep track of non-visual components.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Disposes resources used by the form.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmMain));
			this.btnStartEmu = new System.Windows.Forms.Button();
			this.btnOpenWebsite = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnStartEmu
			// 
			this.btnStartEmu.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.471698F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnStartEmu.Image = ((System.Drawing.Image)(resources.GetObject("btnStartEmu.Image")));
			this.btnStartEmu.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnStartEmu.Location = new System.Drawing.Point(37, 93);
			this.btnStartEmu.Name = "btnStartEmu";
			this.btnStartEmu.Size = new System.Drawing.Size(180, 75);
			this.btnStartEmu.TabIndex = 0;
			this.btnStartEmu.Text = "Start Android Emulator";
			this.btnStartEmu.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.btnStartEmu.UseVisualStyleBackColor = true;
			this.btnStartEmu.Click += new System.EventHandler(this.btnStartEmu_Click);
			// 
			// btnOpenWebsite
			// 
			this.btnOpenWebsite.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.471698F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnOpenWebsite.Image = ((System.Drawing.Image)(resources.GetObject("btnOpenWebsite.Image")));
			this.btnOpenWebsite.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.btnOpenWebsite.Location = new System.Drawing.Point(37, 12);
			this.btnOpenWebsite.Name = "btnOpenWebsite";
			this.btnOpenWebsite.Size = new System.Drawing.Size(180, 75);
			this.btnOpenWebsite.TabIndex = 1;
			this.btnOpenWebsite.Text = "Open       \r\nApp Inventor \r\nWebsite    ";
			this.btnOpenWebsite.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.btnOpenWebsite.UseVisualStyleBackColor = true;
			this.btnOpenWebsite.Click += new System.EventHandler(this.btnOpenWebsite_Click);
			// 
			// fmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(254, 180);
			this.Controls.Add(this.btnOpenWebsite);
			this.Controls.Add(this.btnStartEmu);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "fmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "App Inventor Control Panel";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fmMain_FormClosing);
			this.Load += new System.EventHandler(this.fmMain_Load);
			this.Shown += new System.EventHandler(this.fmMain_Shown);
			this.ResumeLayout(false);
		}
		
		private Button btnStartEmu;
		private Button btnOpenWebsite;
	}
}
