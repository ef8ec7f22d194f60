namespace GalleRio.CppEngine
{
	/// <summary>
	/// Where a discovered include directory can be added: the build settings and IntelliSense,
	/// IntelliSense only, a specific build target, or nowhere (Error, with the reason).
	/// </summary>
	public abstract class DiscoveredHeaderDirectoryAddContext
	{
		public enum TargetType
		{
			CMake,
		}

		public class IntelliSense : DiscoveredHeaderDirectoryAddContext
		{
		}

		/// <summary>
		/// Also an IntelliSense context, since the directory reaches IntelliSense through the build
		/// settings.
		/// </summary>
		public class BuildAndIntelliSense : IntelliSense
		{
		}

		public class SpecificTarget : DiscoveredHeaderDirectoryAddContext
		{
			public readonly TargetType Type;
			public readonly object[] Targets;
			/// <summary>
			/// Preset to the target that owns the source file, if one was found; the user may pick
			/// another of Targets.
			/// </summary>
			public object SelectedTarget { get; set; }

			public SpecificTarget(TargetType type, object[] targets, object selectedTarget)
			{
				Type = type;
				Targets = targets;
				SelectedTarget = selectedTarget;
			}
		}

		public class Error : DiscoveredHeaderDirectoryAddContext
		{
			public readonly string Message;

			public Error(string message)
			{
				Message = message;
			}
		}
	}
}
