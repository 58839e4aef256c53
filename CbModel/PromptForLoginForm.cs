/*
 * A fixed-size login dialog of three captioned text boxes. The caller reads Name, Email and
 * ServerName after the dialog returns; Enter presses OK and Escape presses Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CbModel
{
	/// <summary>
	/// Asks for the owner's name and email and the shared dictionary server ("tcp://host:port").
	/// </summary>
	public class PromptForLoginForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox nameBox;
		private System.Windows.Forms.TextBox emailBox;
		private System.Windows.Forms.TextBox serverBox;

		public PromptForLoginForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The owner's display name, as typed.
		/// </summary>
		public new string Name
		{
			get { return nameBox.Text; }
		}

		public string Email
		{
			get { return emailBox.Text; }
		}

		public string ServerName
		{
			get { return serverBox.Text; }
		}

		private void InitializeComponent()
		{
			this.nameBox = AddField("Name", 8);
			this.emailBox = AddField("Email", 36);
			this.serverBox = AddField("Server (tcp://host:port)", 64);

			Button okBtn = new Button();
			okBtn.Text = "OK";
			okBtn.DialogResult = DialogResult.OK;
			okBtn.Location = new Point(200, 96);
			Button cancelBtn = new Button();
			cancelBtn.Text = "Cancel";
			cancelBtn.DialogResult = DialogResult.Cancel;
			cancelBtn.Location = new Point(288, 96);
			this.Controls.Add(okBtn);
			this.Controls.Add(cancelBtn);
			this.AcceptButton = okBtn;
			this.CancelButton = cancelBtn;

			this.ClientSize = new Size(370, 128);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Log in";
		}

		/// <summary>
		/// Puts the caption at x 8 and its box at x 160 on the same top, so the tops 8, 36 and 64
		/// stack the three rows 28 pixels apart.
		/// </summary>
		private TextBox AddField(string caption, int top)
		{
			Label label = new Label();
			label.Text = caption;
			label.Location = new Point(8, top);
			label.Size = new Size(150, 24);
			TextBox box = new TextBox();
			box.Location = new Point(160, top);
			box.Size = new Size(200, 20);
			this.Controls.Add(label);
			this.Controls.Add(box);
			return box;
		}
	}
}
