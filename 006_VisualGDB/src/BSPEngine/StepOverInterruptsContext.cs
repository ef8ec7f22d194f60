using System;
using System.Threading;

namespace BSPEngine
{
	/// <summary>
	/// Keeps the target's interrupts off while a step or a run to an address is under way, so that
	/// the step does not end inside an interrupt handler. They come back on at the next stop or
	/// plain resume.
	/// </summary>
	public class StepOverInterruptsContext
	{
		readonly ICustomStepOverInterruptsController controller;
		IDisposable disabledInterrupts;

		public StepOverInterruptsContext(ICustomStepOverInterruptsController controller)
		{
			this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
		}

		public void OnStep(TaskState2 kind) => DisableInterrupts();

		public void OnRunToAddress(ulong address) => DisableInterrupts();

		public void OnResume() => RestoreInterrupts();

		public void OnStopped(StopRecord record) => RestoreInterrupts();

		void DisableInterrupts()
		{
			// A step issued while interrupts are still off keeps the hold it already has.
			if (disabledInterrupts == null)
				disabledInterrupts = controller.DisableInterrupts();
		}

		void RestoreInterrupts()
		{
			// Stops are reported on the debugger's thread, so the hold is taken atomically and
			// released once.
			Interlocked.Exchange(ref disabledInterrupts, null)?.Dispose();
		}
	}
}
