using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using GalleRio.GUI;
using Microsoft.Win32;
using VisualGDB.Add_In;

/// <summary>
/// Decides how a tool window reacts to each activation reason and runs the tool windows' UI work
/// on the main thread. The default mode of a reason comes from its ActivationReasonInfo attribute
/// (or the enum's); the user can change it, and changes are kept under the add-in's registry key.
/// Send runs work synchronously on the main thread, Post queues it there.
/// </summary>
internal class ActivationMapper : SynchronizationContext, IToolWindowActivationSettings
{
	private const string RegistrySubKey = "ToolWindowActivation";

	private readonly Dispatcher _Dispatcher;
	private readonly object _Lock = new object();
	private readonly Dictionary<Type, Dictionary<string, ToolWindowActivationMode>> _Defaults = new Dictionary<Type, Dictionary<string, ToolWindowActivationMode>>();
	private readonly Dictionary<string, ToolWindowActivationMode> _Overrides = new Dictionary<string, ToolWindowActivationMode>();

	/// <summary>Must be created on the main thread, whose dispatcher then runs the posted work.</summary>
	public ActivationMapper()
	{
		_Dispatcher = Dispatcher.CurrentDispatcher;
		LoadOverrides();
	}

	/// <summary>Records the default mode of every value of an activation reason enum.</summary>
	public void RegisterEnum(Type reasonEnum)
	{
		if (reasonEnum == null || !reasonEnum.IsEnum)
			return;
		lock (_Lock)
		{
			if (_Defaults.ContainsKey(reasonEnum))
				return;
			var enumInfo = reasonEnum.GetCustomAttribute<ActivationReasonInfoAttribute>();
			var modes = new Dictionary<string, ToolWindowActivationMode>();
			foreach (FieldInfo field in reasonEnum.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				var info = field.GetCustomAttribute<ActivationReasonInfoAttribute>() ?? enumInfo;
				modes[field.Name] = ModeFromFlags(info?.Flags ?? ActivationReasonFlags.None);
			}
			_Defaults[reasonEnum] = modes;
		}
	}

	private static ToolWindowActivationMode ModeFromFlags(ActivationReasonFlags flags)
	{
		if ((flags & ActivationReasonFlags.DirectUserRequest) != 0)
			return ToolWindowActivationMode.Explicit;
		if ((flags & ActivationReasonFlags.DelayedByDefault) != 0)
			return ToolWindowActivationMode.Delayed;
		if ((flags & ActivationReasonFlags.ImplicitByDefault) != 0)
			return ToolWindowActivationMode.Implicit;
		return ToolWindowActivationMode.Explicit;
	}

	private static string KeyOf(object reason)
	{
		return reason.GetType().FullName + "." + reason;
	}

	/// <summary>The user's choice for the reason, or its registered default.</summary>
	public ToolWindowActivationMode ToActivationMode(object reason)
	{
		if (reason == null)
			return ToolWindowActivationMode.Explicit;
		lock (_Lock)
		{
			if (_Overrides.TryGetValue(KeyOf(reason), out var mode))
				return mode;
			if (!_Defaults.ContainsKey(reason.GetType()))
				RegisterEnum(reason.GetType());
			if (_Defaults.TryGetValue(reason.GetType(), out var modes) && modes.TryGetValue(reason.ToString(), out mode))
				return mode;
		}
		return ToolWindowActivationMode.Explicit;
	}

	public ToolWindowActivationMode GetActivationModeForReason(object reason)
	{
		return ToActivationMode(reason);
	}

	/// <summary>Stores the user's choice for the reason, for this and later sessions.</summary>
	public void ChangeActivationModeForReason(object reason, ToolWindowActivationMode mode)
	{
		if (reason == null)
			return;
		string key = KeyOf(reason);
		lock (_Lock)
			_Overrides[key] = mode;
		using (RegistryKey rk = ServiceLocator.OpenCurrentUserKey(RegistrySubKey, true))
			rk?.SetValue(key, mode.ToString());
	}

	private void LoadOverrides()
	{
		using (RegistryKey rk = ServiceLocator.OpenCurrentUserKey(RegistrySubKey, false))
		{
			if (rk == null)
				return;
			foreach (string name in rk.GetValueNames())
			{
				if (Enum.TryParse(rk.GetValue(name) as string, out ToolWindowActivationMode mode))
					_Overrides[name] = mode;
			}
		}
	}

	public override void Send(SendOrPostCallback d, object state)
	{
		if (_Dispatcher.CheckAccess())
			d(state);
		else
			_Dispatcher.Invoke(d, state);
	}

	public override void Post(SendOrPostCallback d, object state)
	{
		_Dispatcher.BeginInvoke(d, state);
	}

	public override SynchronizationContext CreateCopy()
	{
		return this;
	}
}
