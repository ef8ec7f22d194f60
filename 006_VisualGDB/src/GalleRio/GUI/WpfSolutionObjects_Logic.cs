using GalleRio.CppEngine;
using GalleRio.GUI;
using System;
using System.Linq;
using System.Windows;

namespace GalleRio.GUI
{
	/// <summary>
	/// Flags may be combined, e.g. DirectUserRequest | RequiresControlInstance gives 3.
	/// </summary>
	[Flags]
	public enum ActivationReasonFlags { None = 0, DirectUserRequest = 1, RequiresControlInstance = 2, ImplicitByDefault = 4, DelayedByDefault = 8 }

	public interface IToolWindowBase
	{
		event EventHandler<TitleChangedEventArgs> TitleChanged;
		bool IsEnabled { get; }
		void OnToolWindowActivating();
		/// <summary>
		/// May arrive on any thread, so implementations must not touch UI state without marshaling.
		/// </summary>
		void OnWindowDisablingFromArbitraryThread(); //e.g. plugin being unloaded - window should unsubscribe from external events and stop handlign input. Might be just ignored for plugins like register watch
		void OnShownViaMenuCommand();
		void OnToolWindowClosed();
		void OnToolWindowVisibilityChanged(bool isVisible);
		void SetLoadInProgressStatus(bool loadInProgress);
	}
	/// <summary>
	/// The generic type argument lets each window define its own activation reasons.
	/// </summary>
	public interface IToolWindowWithActivationCallback<ActivationReasonEnum>
	{
		event Action<ActivationReasonEnum> ActivateRequested;
	}
}
