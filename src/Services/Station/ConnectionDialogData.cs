using Agilent.TMDeveloper.ComponentModel.Connections;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// What a connection prompt dialog shows: the prompt and the failure state.
	/// </summary>
	public class ConnectionDialogData
	{
		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="prompt">The prompt to show (text, or html file, and graphic)</param>
		/// <param name="failure">True when the connection failed</param>
		/// <param name="failMessage">The failure message</param>
		/// <param name="disableIgnore">True when the connection may not be ignored</param>
		public ConnectionDialogData(PromptInfo prompt, bool failure, string failMessage, bool disableIgnore)
		{
			// Arguments are stored as given, with no null or consistency check, so a failure of
			// false may still carry a message.
			m_prompt = prompt;
			m_failure = failure;
			m_failMessage = failMessage;
			m_disableIgnore = disableIgnore;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The prompt to show.
		/// </summary>
		public PromptInfo Prompt
		{
			get
			{
				return m_prompt;
			}
		}

		/// <summary>
		/// True when the connection failed.
		/// </summary>
		public bool Failure
		{
			get
			{
				return m_failure;
			}
		}

		/// <summary>
		/// The failure message.
		/// </summary>
		public string FailMessage
		{
			get
			{
				return m_failMessage;
			}
		}

		/// <summary>
		/// True when the connection may not be ignored.
		/// </summary>
		public bool DisableIgnore
		{
			get
			{
				return m_disableIgnore;
			}
		}
		#endregion

		#region Fields
		/// <summary>
		/// All fields are readonly, so an instance cannot change after construction. A dialog that
		/// needs a different state takes a new instance.
		/// </summary>
		private readonly PromptInfo m_prompt;
		private readonly bool m_failure;
		private readonly string m_failMessage;
		private readonly bool m_disableIgnore;
		#endregion
	}
}
