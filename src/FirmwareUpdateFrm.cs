/*
 * A dialog that starts its work once it is shown: it reads the version from the hex file, builds a
 * FirmwareUpdater for the port and runs it inside a LockUI scope on the form. Progress events
 * update the label and bar through BeginInvoke, and the status stays on screen until the Close
 * button closes the form.
 */
using System;
using System.Windows.Forms;

namespace USB.FilterWheel.Controller {
	/// <summary>
	/// Uploads a firmware image to the wheel through its bootloader as soon as it is shown; the final
	/// status stays on the form until the user closes it.
	/// </summary>
	internal class FirmwareUpdateFrm : Form {
		private System.ComponentModel.IContainer components = null;
		private Label statusLabel;
		private ProgressBar progressBar1;
		private Button closeButton;
		private readonly string _port;
		private readonly string _hexFile;

		public FirmwareUpdateFrm(string port, string hexFile, string wheelId) {
			InitializeComponent();
			_port = port;
			_hexFile = hexFile;
		}

		private void FirmwareUpdateFrm_Shown(object sender, EventArgs e) {
			// Only Item2 of the tuple from ExtractTargetFromFirmware is used, and its text becomes
			// the updater's version argument.
			var version = FirmwareUpdater.ExtractTargetFromFirmware(_hexFile).Item2;
			var updater = new FirmwareUpdater(_hexFile, _port, version.ToString());
			// Progress is raised on the upload thread, so it is marshalled to the UI thread.
			updater.OnProgress += (s, args) => BeginInvoke(new Action(() => ShowProgress(args)));
			using (new LockUI(this)) {
				updater.Execute();
			}
		}

		private void ShowProgress(FirmwareUpdater.ProgressEventArgs e) {
			statusLabel.Text = e.Status;
			progressBar1.Value = e.ProgressPercent;
		}

		private void closeButton_Click(object sender, EventArgs e) {
			Close();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			statusLabel = new System.Windows.Forms.Label();
			progressBar1 = new System.Windows.Forms.ProgressBar();
			closeButton = new System.Windows.Forms.Button();
			SuspendLayout();
			// 
			// statusLabel
			// 
			statusLabel.Location = new System.Drawing.Point(12, 9);
			statusLabel.Name = "statusLabel";
			statusLabel.Size = new System.Drawing.Size(360, 40);
			statusLabel.TabIndex = 0;
			statusLabel.Text = "Starting firmware update...";
			// 
			// progressBar1
			// 
			progressBar1.Location = new System.Drawing.Point(12, 52);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new System.Drawing.Size(360, 23);
			progressBar1.TabIndex = 1;
			// 
			// closeButton
			// 
			closeButton.Location = new System.Drawing.Point(297, 84);
			closeButton.Name = "closeButton";
			closeButton.Size = new System.Drawing.Size(75, 23);
			closeButton.TabIndex = 2;
			closeButton.Text = "Close";
			closeButton.Click += new System.EventHandler(closeButton_Click);
			// 
			// FirmwareUpdateFrm
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(384, 119);
			Controls.Add(statusLabel);
			Controls.Add(progressBar1);
			Controls.Add(closeButton);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "FirmwareUpdateFrm";
			ShowIcon = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "Firmware Update";
			Shown += new System.EventHandler(FirmwareUpdateFrm_Shown);
			ResumeLayout(false);
		}
	}
}
