/*
 * Shows a fixed-size About dialog carrying MainForm's application title, with one OK button that
 * both accepts and cancels it.
 */
using System;
using System.Windows.Forms;

namespace BrireDor.QuickDBSetup
{
	public class AboutForm : System.Windows.Forms.Form
	{
		private Button btnOK;
		private Label lblTitle;

		public AboutForm()
		{
			this.InitializeComponent();
			this.Text = "About";
			this.lblTitle.Text = MainForm._ApplicationTitle;
		}


		private void InitializeComponent()
		{
			btnOK = new System.Windows.Forms.Button();
			lblTitle = new System.Windows.Forms.Label();
			SuspendLayout();
			// 
			// btnOK
			// 
			btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			btnOK.Location = new System.Drawing.Point(100, 48);
			btnOK.Name = "btnOK";
			btnOK.Size = new System.Drawing.Size(92, 24);
			btnOK.TabIndex = 1;
			btnOK.Text = "OK";
			// 
			// lblTitle
			// 
			lblTitle.Location = new System.Drawing.Point(8, 16);
			lblTitle.Name = "lblTitle";
			lblTitle.Size = new System.Drawing.Size(276, 16);
			lblTitle.TabIndex = 0;
			lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// AboutForm
			// 
			AcceptButton = btnOK;
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			CancelButton = btnOK;
			ClientSize = new System.Drawing.Size(292, 84);
			Controls.AddRange(new System.Windows.Forms.Control[] { btnOK, lblTitle });
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutForm";
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			ResumeLayout(false);
		}
	}
}
