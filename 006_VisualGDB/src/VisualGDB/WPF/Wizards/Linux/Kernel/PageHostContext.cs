using System.Collections.Generic;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// What the pages of one kernel wizard share: the machines already tested while the wizard
	/// runs, so going back and forward again does not test (connect to, inspect) a machine twice.
	/// </summary>
	public class PageHostContext
	{
		readonly Dictionary<string, KernelTargetSettings> _TestedTargets = new Dictionary<string, KernelTargetSettings>();

		static string Key(RemoteHostSettings target, RemoteHostSettings buildMachine)
		{
			return HostFormatter.GetIdentity(target).Id + "|" + (RemoteHostSettings.IsValid(buildMachine) ? HostFormatter.GetIdentity(buildMachine).Id : "");
		}

		public bool TryGetTestedTarget(RemoteHostSettings target, RemoteHostSettings buildMachine, out KernelTargetSettings settings)
		{
			return _TestedTargets.TryGetValue(Key(target, buildMachine), out settings);
		}

		public void RememberTestedTarget(KernelTargetSettings settings)
		{
			_TestedTargets[Key(settings.TargetHost, settings.BuildHost)] = settings;
		}
	}
}
