using System;
using System.ComponentModel;

using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMAdapters.Services.Station.Design
{
	/// <summary>
	/// Placeholder for the controller of the connection prompt dialog (the issue "Connection prompt dialog"
	/// replaces it): shows no dialog and reports the connection as not ignored.
	/// </summary>
	public class ConnectionPromptDialogController : IDisposable
	{
		private bool m_connectionIgnored;

		public ConnectionPromptDialogController(BaseConnectionProvider owner, ISite site)
		{
		}

		public bool ConnectionIgnored
		{
			get { return m_connectionIgnored; }
		}

		public void ShowPrompt(PromptInfo prompt, bool failure, string failMessage, bool disableIgnore)
		{
			m_connectionIgnored = false;
		}

		public void Dispose()
		{
		}
	}
}
