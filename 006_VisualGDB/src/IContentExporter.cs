/*
 * Returns the contents as a list of GDB console text box lines.
 */
using System.Collections.Generic;

public interface IContentExporter
{
	List<VisualGDB.Add_In.GDBConsoleTextBox.GDBLine> ExportContents();
}
