using System.Diagnostics;
using VelmeNex.WPF.Basics;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Progress of a long IntelliSense setup or repair step, shown in the bar above the editor.
	/// </summary>
	public class IntelliSenseSetupProgressObject : NotifyPropertyChangedImpl, ITopSourceBarModel
	{
		readonly Stopwatch _Timer = Stopwatch.StartNew();

		public string Text { get; private set; }
		/// <summary>
		/// Fraction done, from 0 to 1; a negative value while the length of the step is unknown.
		/// </summary>
		public double Progress { get; private set; } = -1;

		/// <summary>
		/// Callers show the object only once this passes a threshold, so short steps never flash.
		/// </summary>
		public double MillisecondsSinceStart => _Timer.Elapsed.TotalMilliseconds;

		public void UpdateProgress(string text, double progress)
		{
			Text = text;
			Progress = progress;
			OnPropertyChanged(nameof(Text));
			OnPropertyChanged(nameof(Progress));
		}

		public void DoPeriodicUpdates()
		{
			OnPropertyChanged(nameof(MillisecondsSinceStart));
		}

		public void Dispose()
		{
			_Timer.Stop();
		}
	}
}
