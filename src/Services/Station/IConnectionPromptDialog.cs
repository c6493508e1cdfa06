/*
 * Contract for a connection prompt dialog that takes a layout object and dialog data and exposes a
 * read-only Windows Forms DialogResult.
 */
using System.Windows.Forms;

namespace Agilent.TMAdapters.Services.Station
{
	public interface IConnectionPromptDialog
	{
		#region Properties
		object InitialLayout { get; set; }
		DialogResult DialogResult { get; }
		#endregion

		#region Methods
		void SetDialogData(ConnectionDialogData dialogData);
		#endregion	
	}
}
