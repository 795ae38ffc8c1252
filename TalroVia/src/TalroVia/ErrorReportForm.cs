/*
 * Shows an error report's text in a read-only box and lets the user copy it to the clipboard or
 * send it. Assigning errorReport fills the box. Sending awaits the report's own save-and-send and
 * then closes this form and the main window.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TalroVia
{
	public class ErrorReportForm : Form
	{
		/// <summary>
		/// Assigning this public field directly skips the property setter, so the textbox keeps its
		/// old text.
		/// </summary>
		public TalroViaErrorReport m_errorReport;

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.TextBox errorMessageTextbox;

		private System.Windows.Forms.Button errorReportCopyButton;

		private System.Windows.Forms.Button errorReportSendButton;

		private System.Windows.Forms.Label errorReportLabel;

		public TalroViaErrorReport errorReport
		{
			get
			{
				return this.m_errorReport;
			}
			set
			{
				this.m_errorReport = value;
				// value must not be null; a report whose Info is null shows an empty box.
				this.errorMessageTextbox.Text = value.ToString();
			}
		}

		public ErrorReportForm()
		{
			this.InitializeComponent();
		}

		private void errorReportCopyButton_Click(object sender, EventArgs e)
		{
			// Clipboard.SetText throws while another process holds the clipboard, so it is tried
			// up to ten times 100 ms apart (about one second), then given up silently.
			for (int i = 0; i < 10; i++)
			{
				try
				{
					Clipboard.SetText(this.errorMessageTextbox.Text);
				}
				catch
				{
					Thread.Sleep(100);
					continue;
				}
				break;
			}
		}

		private async void errorReportSendButton_Click(object sender, EventArgs e)
		{
			// With no report assigned, Send does nothing and the window stays open.
			if (this.errorReport != null)
			{
				await this.errorReport.TrySaveAndSendAsync(CancellationToken.None, null);
				// Both windows close once the attempt ends, whether or not it succeeded.
				this.Close();
				MainForm.form.Close();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The anchors resize the textbox with the form, and the form cannot shrink below 800 by
		/// 480.
		/// </summary>
		private void InitializeComponent()
		{
			this.errorMessageTextbox = new System.Windows.Forms.TextBox();
			this.errorReportCopyButton = new System.Windows.Forms.Button();
			this.errorReportSendButton = new System.Windows.Forms.Button();
			this.errorReportLabel = new System.Windows.Forms.Label();
			base.SuspendLayout();
			this.errorMessageTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.errorMessageTextbox.Location = new System.Drawing.Point(12, 29);
			this.errorMessageTextbox.Multiline = true;
			this.errorMessageTextbox.Name = "errorMessageTextbox";
			this.errorMessageTextbox.ReadOnly = true;
			this.errorMessageTextbox.Size = new System.Drawing.Size(768, 367);
			this.errorMessageTextbox.TabIndex = 0;
			this.errorReportCopyButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this.errorReportCopyButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.errorReportCopyButton.Location = new System.Drawing.Point(12, 402);
			this.errorReportCopyButton.Name = "errorReportCopyButton";
			this.errorReportCopyButton.Size = new System.Drawing.Size(250, 44);
			this.errorReportCopyButton.TabIndex = 1;
			this.errorReportCopyButton.Text = "Copy error to clipboard";
			this.errorReportCopyButton.UseVisualStyleBackColor = true;
			this.errorReportCopyButton.Click += new EventHandler(this.errorReportCopyButton_Click);
			this.errorReportSendButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.errorReportSendButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.errorReportSendButton.Location = new System.Drawing.Point(530, 402);
			this.errorReportSendButton.Name = "errorReportSendButton";
			this.errorReportSendButton.Size = new System.Drawing.Size(250, 44);
			this.errorReportSendButton.TabIndex = 2;
			this.errorReportSendButton.Text = "Send error report";
			this.errorReportSendButton.UseVisualStyleBackColor = true;
			this.errorReportSendButton.Click += new EventHandler(this.errorReportSendButton_Click);
			this.errorReportLabel.AutoSize = true;
			this.errorReportLabel.Location = new System.Drawing.Point(13, 13);
			this.errorReportLabel.Name = "errorReportLabel";
			this.errorReportLabel.Size = new System.Drawing.Size(352, 13);
			this.errorReportLabel.TabIndex = 3;
			this.errorReportLabel.Text = "An error occurred, please send the following report to support@vendor.example";
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(792, 453);
			base.Controls.Add(this.errorReportLabel);
			base.Controls.Add(this.errorReportSendButton);
			base.Controls.Add(this.errorReportCopyButton);
			base.Controls.Add(this.errorMessageTextbox);
			base.MinimumSize = new System.Drawing.Size(800, 480);
			base.Name = "ErrorReportForm";
			base.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Zennorio Error Report";
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
