/*
 * Builds a fixed-size modal window in code, shows it, and returns the typed user name, password
 * and Save password state, with UserCanceled set unless OK closed it. All captions are passed in,
 * and the form is disposed before the method returns.
 */
using System.Windows.Forms;

namespace Telrevex.Util
{
	public class LoginInfo
	{
		public bool UserCanceled;
		public bool SavePassword;
		public string UserName;
		public string Password;
	}

	/// <summary>
	/// A modal login window: a heading, user and password boxes, a Save password box, OK and Cancel.
	/// </summary>
	public static class LoginDialog
	{
		public static LoginInfo GetLoginInfo(string title, string heading, string user, string password,
			string savePassword, string ok, string cancel)
		{
			// Disposing the form at the end of the using also disposes the controls added to it.
			using (Form form = new Form())
			{
				TextBox userBox = new TextBox();
				TextBox passwordBox = new TextBox();
				passwordBox.UseSystemPasswordChar = true;
				CheckBox saveBox = new CheckBox();
				saveBox.Text = savePassword;
				Button okButton = new Button();
				okButton.Text = ok;
				okButton.DialogResult = DialogResult.OK;
				Button cancelButton = new Button();
				cancelButton.Text = cancel;
				cancelButton.DialogResult = DialogResult.Cancel;

				// A two-column TableLayoutPanel fills cells in the order controls are added, so
				// each label shares a row with its box, while the heading and Save password span
				// both columns.
				TableLayoutPanel layout = new TableLayoutPanel();
				layout.Dock = DockStyle.Fill;
				layout.ColumnCount = 2;
				Label headingLabel = new Label();
				headingLabel.Text = heading;
				headingLabel.AutoSize = true;
				layout.Controls.Add(headingLabel);
				layout.SetColumnSpan(headingLabel, 2);
				layout.Controls.Add(new Label { Text = user, AutoSize = true });
				layout.Controls.Add(userBox);
				layout.Controls.Add(new Label { Text = password, AutoSize = true });
				layout.Controls.Add(passwordBox);
				layout.Controls.Add(saveBox);
				layout.SetColumnSpan(saveBox, 2);
				layout.Controls.Add(okButton);
				layout.Controls.Add(cancelButton);

				form.Text = title;
				form.Controls.Add(layout);
				form.AcceptButton = okButton;
				form.CancelButton = cancelButton;
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.StartPosition = FormStartPosition.CenterScreen;
				form.ClientSize = new System.Drawing.Size(320, 150);

				LoginInfo info = new LoginInfo();
				// ShowDialog blocks until a button or closing the window ends it; anything but OK,
				// including closing the window, counts as canceled.
				info.UserCanceled = form.ShowDialog() != DialogResult.OK;
				info.SavePassword = saveBox.Checked;
				info.UserName = userBox.Text;
				info.Password = passwordBox.Text;
				return info;
			}
		}
	}
}
