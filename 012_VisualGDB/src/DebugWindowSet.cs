using System;

/// <summary>
/// The IDE-side debug windows of the package (AdvancedControlHostProvider.GetDebugWindows): their
/// model, whose DebugStack follows the gdb session that is starting so the stack views can show
/// its frames.
/// </summary>
internal class DebugWindowSet
{
	public readonly ModelHolder Model = new ModelHolder();

	public class ModelHolder
	{
		public readonly StackModel DebugStack = new StackModel();
	}

	/// <summary>The session the stack views show; SessionAttached tells them when it changes.</summary>
	public class StackModel
	{
		public DebugSession Session { get; private set; }

		public event Action<DebugSession> SessionAttached;

		/// <summary>Makes the session the one the stack views show.</summary>
		public void AttachGDBSession(DebugSession session)
		{
			Session = session;
			SessionAttached?.Invoke(session);
		}
	}
}
