/*
 * Shows logged messages in a text box. A log4net appender at Debug level raises an event for each
 * logged event; the handler appends the rendered message to a shared buffer under a lock, then
 * queues a UI-thread update with BeginInvoke. While the form is visible, that update appends only
 * the part of the buffer not yet shown. Messages logged while the form is hidden appear once a
 * later message arrives while it is visible.
 */
using System;
using System.Text;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using log4net.Core;

namespace USB.FilterWheel.Controller {
	public class CommsLogForm : Form {
		private System.ComponentModel.IContainer components = null;
		private TextBox textBox1;
		private readonly StringBuilder _bld = new StringBuilder();
		/// <summary>
		/// Counts the buffer characters already copied into the box; the buffer is only appended
		/// to, so this never exceeds its length.
		/// </summary>
		private int _shownLength;
    
		public CommsLogForm() {
			InitializeComponent();
			var appender = new MyAppender {Threshold = Level.Debug};
			appender.OnLogEvent += Appender_OnLogEvent;
			BasicConfigurator.Configure(appender);
		}

		private void Appender_OnLogEvent(object sender, LogEventArgs logEventArgs) {
			lock (_bld)
				_bld.Append(MakeMessage(logEventArgs.Event));
			BeginInvoke(new EventHandler<CommsLogEventArgs>(LogText), sender, null);
		}

		private string MakeMessage(LoggingEvent loggingEvent) {
			return loggingEvent.RenderedMessage + "\r\n";
		}

		private void LogText(object sender, CommsLogEventArgs e) {
			if (Visible)
				UpdateTextBox();
		}

		private void UpdateTextBox() {
			textBox1.SuspendLayout();
			// Only the characters of the buffer not yet shown are appended, so text the user types
			// into the box stays and does not shift the buffer.
			lock (_bld) {
				textBox1.AppendText(_bld.ToString().Substring(_shownLength));
				_shownLength = _bld.Length;
			}
			// The caret moves to the end before ScrollToCaret so the newest line stays in view.
			textBox1.Select(textBox1.Text.Length, 0);
			textBox1.ScrollToCaret();
			textBox1.ResumeLayout();
		}

		private void CommsLogForm_FormClosed(object sender, FormClosedEventArgs e) {
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			textBox1 = new System.Windows.Forms.TextBox();
			SuspendLayout();
			// 
			// textBox1
			//
			textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			textBox1.Location = new System.Drawing.Point(0, 0);
			textBox1.Multiline = true;
			textBox1.Name = "textBox1";
			textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			textBox1.Size = new System.Drawing.Size(438, 406);
			textBox1.TabIndex = 0;
			// 
			// CommsLogForm
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(438, 406);
			Controls.Add(textBox1);
			Name = "CommsLogForm";
			ShowIcon = false;
			Text = "Serial Comms Log";
			FormClosed += new System.Windows.Forms.FormClosedEventHandler(CommsLogForm_FormClosed);
			ResumeLayout(false);
			PerformLayout();
		}
  }
}
