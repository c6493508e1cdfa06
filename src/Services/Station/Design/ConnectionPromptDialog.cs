using System.Drawing;
using System.Windows.Forms;

using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMAdapters.Services.Station.Design
{
	/// <summary>
	/// The modal dialog that shows a connection prompt (its text, or its html file, and its graphic)
	/// and, on failure, the failure message; the operator confirms the connection or ignores it.
	/// </summary>
	public class ConnectionPromptDialog : Form, IConnectionPromptDialog
	{
		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public ConnectionPromptDialog()
		{
			m_promptText.Name = "promptText";
			m_promptText.Dock = DockStyle.Fill;
			m_promptText.Multiline = true;
			m_promptText.ReadOnly = true;
			m_promptText.ScrollBars = ScrollBars.Vertical;

			// The panel is the slot SetDialogData empties and refills with a browser for html
			// prompts, so the rest of the docked layout stays untouched.
			m_content.Dock = DockStyle.Fill;
			m_content.Controls.Add(m_promptText);

			m_graphic.Name = "graphic";
			m_graphic.Dock = DockStyle.Right;
			// A fixed 200-pixel column at the right; Zoom keeps the graphic's aspect ratio inside
			// it.
			m_graphic.Width = 200;
			m_graphic.SizeMode = PictureBoxSizeMode.Zoom;

			m_failMessage.Name = "failMessage";
			m_failMessage.Dock = DockStyle.Top;
			m_failMessage.ForeColor = Color.Red;

			m_confirmButton.Name = "confirmButton";
			m_confirmButton.Text = "&OK";
			// Either button closes the modal dialog with its result; the controller reads Ignore
			// from DialogResult.
			m_confirmButton.DialogResult = DialogResult.OK;

			m_ignoreButton.Name = "ignoreButton";
			m_ignoreButton.Text = "&Ignore";
			m_ignoreButton.DialogResult = DialogResult.Ignore;

			m_buttons.Dock = DockStyle.Bottom;
			m_buttons.Height = 36;
			// Right-to-left flow puts the first-added Ignore button at the far right, with OK to
			// its left.
			m_buttons.FlowDirection = FlowDirection.RightToLeft;
			m_buttons.Controls.Add(m_ignoreButton);
			m_buttons.Controls.Add(m_confirmButton);

			// Docked in reverse order of addition: the filling control goes first.
			Controls.Add(m_content);
			Controls.Add(m_graphic);
			Controls.Add(m_failMessage);
			Controls.Add(m_buttons);

			Text = "Connection Prompt";
			ClientSize = new Size(520, 320);
			StartPosition = FormStartPosition.CenterScreen;
			// Without a control box there is no title-bar close button, so the operator answers
			// with the buttons.
			ControlBox = false;
			ShowInTaskbar = false;
			// Enter confirms the connection.
			AcceptButton = m_confirmButton;
		}
		#endregion

		#region IConnectionPromptDialog Members
		/// <summary>
		/// The bounds of the dialog, kept by the controller between prompts (null: centred on screen).
		/// </summary>
		public object InitialLayout
		{
			get
			{
				return Bounds;
			}
			set
			{
				// Anything but a Rectangle, null included, leaves the dialog centred on screen.
				if (value is Rectangle)
				{
					// Manual is needed for the restored bounds to hold; with CenterScreen the form
					// would be re-centred when shown.
					StartPosition = FormStartPosition.Manual;
					Bounds = (Rectangle)value;
				}
			}
		}

		/// <summary>
		/// Shows the prompt and the failure state.
		/// </summary>
		/// <param name="dialogData">The prompt and the failure state</param>
		public void SetDialogData(ConnectionDialogData dialogData)
		{
			PromptInfo prompt = dialogData.Prompt;

			if (prompt.IsHtml)
			{
				WebBrowser browser = new WebBrowser();
				browser.Name = "promptHtml";
				browser.Dock = DockStyle.Fill;
				// The browser replaces the text box for this dialog.
				m_content.Controls.Clear();
				m_content.Controls.Add(browser);
				browser.Navigate(prompt.HtmlFile);
			}
			else
			{
				m_promptText.Text = prompt.Text;
			}

			// A null or empty file name hides the picture box.
			bool hasGraphic = !string.IsNullOrEmpty(prompt.GraphicFile);
			m_graphic.Visible = hasGraphic;
			if (hasGraphic)
			{
				m_graphic.Load(prompt.GraphicFile);
			}

			// The message text is set even when the label is hidden.
			m_failMessage.Visible = dialogData.Failure;
			m_failMessage.Text = dialogData.FailMessage;
			m_ignoreButton.Enabled = !dialogData.DisableIgnore;
		}
		#endregion

		#region Fields
		private readonly Panel m_content = new Panel();
		private readonly TextBox m_promptText = new TextBox();
		private readonly PictureBox m_graphic = new PictureBox();
		private readonly Label m_failMessage = new Label();
		private readonly Button m_confirmButton = new Button();
		private readonly Button m_ignoreButton = new Button();
		private readonly FlowLayoutPanel m_buttons = new FlowLayoutPanel();
		#endregion
	}
}
