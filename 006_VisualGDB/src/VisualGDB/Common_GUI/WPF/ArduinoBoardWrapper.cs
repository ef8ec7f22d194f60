namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A board of an installed Arduino platform as the board selector offers it, with its fully
	/// qualified board name ("vendor:platform:board").
	/// </summary>
	public class ArduinoBoardWrapper
	{
		internal ArduinoBoardWrapper(ArduinoBoardSelector.ControllerImpl.PlatformWrapper platform, ArduinoBoardIndex.ArduinoBoard2 board)
		{
			Platform = platform;
			Board = board;
		}

		internal ArduinoBoardSelector.ControllerImpl.PlatformWrapper Platform { get; }
		internal ArduinoBoardIndex.ArduinoBoard2 Board { get; }

		public string FQN => Platform.ID + ":" + Board.Id;

		public override string ToString() => Board.Name;
	}
}
