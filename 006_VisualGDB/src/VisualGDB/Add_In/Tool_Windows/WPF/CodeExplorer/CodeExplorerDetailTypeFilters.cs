using System.Linq;
using System.Windows.Input;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The filters of the details view by kind of symbol; the summary names the enabled ones and
	/// the commands enable or disable them all.
	/// </summary>
	public class CodeExplorerDetailTypeFilters : ICodeExplorerFilterCollection
	{
		public CodeExplorerDetailTypeFilters(ICodeExplorerFilter[] filters)
		{
			Filters = filters ?? new ICodeExplorerFilter[0];
			GlobalCommands = new ICommand[]
			{
				new ResetFilterCommand(() => SetAll(true)),
				new ResetFilterCommand(() => SetAll(false)),
			};
		}

		public ICodeExplorerFilter[] Filters { get; }
		public ICommand[] GlobalCommands { get; }

		public string Summary
		{
			get
			{
				var enabled = Filters.Where(f => f.IsEnabled != false).ToArray();
				if (enabled.Length == Filters.Length)
					return "All";
				if (enabled.Length == 0)
					return "None";
				return string.Join(", ", enabled.Select(f => f.Name));
			}
		}

		void SetAll(bool enabled)
		{
			foreach (var f in Filters)
				f.SetEnabled(enabled, true);
		}
	}
}
