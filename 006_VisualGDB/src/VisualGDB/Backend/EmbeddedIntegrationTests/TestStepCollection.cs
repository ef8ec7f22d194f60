using System.Collections.ObjectModel;

namespace VisualGDB.Backend.EmbeddedIntegrationTests
{
	/// <summary>
	/// The ordered steps of an integration test; the test editor follows its changes and it is
	/// saved with the test set.
	/// </summary>
	public class TestStepCollection<T> : ObservableCollection<T>
	{
	}
}
