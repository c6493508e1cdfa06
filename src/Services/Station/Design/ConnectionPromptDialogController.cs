using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMAdapters.Services.Station.Design
{
	/// <summary>
	/// Shows the connection prompts of a BaseConnectionProvider in a modal dialog and keeps the operator's answer.
	/// </summary>
	public class ConnectionPromptDialogController : IDisposable
	{
		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="owner">The provider whose prompts are shown</param>
		/// <param name="site">The provider's site, asked for the IUIService that shows the dialog (may be null)</param>
		public ConnectionPromptDialogController(BaseConnectionProvider owner, ISite site)
		{
			m_site = site;
		}
		#endregion

		#region Properties
		/// <summary>
		/// True when the operator ignored the connection in the last prompt.
		/// </summary>
		[Browsable(false)]
		public bool ConnectionIgnored
		{
			get
			{
				return m_connectionIgnored;
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Shows the prompt in a modal dialog and returns when the operator answers it.
		/// </summary>
		/// <param name="prompt">The prompt (text, or html file, and graphic)</param>
		/// <param name="failure">True when the connection failed</param>
		/// <param name="failMessage">The failure message</param>
		/// <param name="disableIgnore">True when the connection may not be ignored</param>
		public void ShowPrompt(PromptInfo prompt, bool failure, string failMessage, bool disableIgnore)
		{
			using (ConnectionPromptDialog dialog = new ConnectionPromptDialog())
			{
				// Null on the first prompt, so the dialog starts centred; later prompts reopen
				// where the last one was left.
				dialog.InitialLayout = m_initialLayout;
				dialog.SetDialogData(new ConnectionDialogData(prompt, failure, failMessage, disableIgnore));

				// The site may be null; without it, or without an IUIService, the dialog is shown
				// with no host owner.
				IUIService uiService = (m_site == null) ? null : (IUIService)m_site.GetService(typeof(IUIService));
				if (uiService == null)
				{
					dialog.ShowDialog();
				}
				else
				{
					uiService.ShowDialog(dialog);
				}

				// Read before the using block disposes the dialog.
				m_initialLayout = dialog.InitialLayout;
				// Only Ignore sets the flag; OK or any other result clears it.
				m_connectionIgnored = (dialog.DialogResult == DialogResult.Ignore);
			}
		}

		/// <summary>
		/// Releases the controller; each dialog is already disposed once answered.
		/// </summary>
		public void Dispose()
		{
		}
		#endregion

		#region Fields
		private readonly ISite m_site;
		private object m_initialLayout;
		private bool m_connectionIgnored;
		#endregion
	}
}
