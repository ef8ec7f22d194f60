namespace VisualGDB.CMakeClient.ProjectItems.SettingsObjects
{
	internal class TargetSettingsObject : SettingsPageBase
	{
		/// <summary>The target node whose CMake statements the page reads and edits.</summary>
		protected PipelineTargetItem _Target;

		/// <summary>
		/// BeginCommit does nothing; all pending edits are written to the project file once, in
		/// EndCommit, so callers must pair the two calls.
		/// </summary>
		public void BeginCommit()
		{ }
		public void EndCommit()
		{
			// Saving here rather than in each property setter means several changes made between
			// BeginCommit and EndCommit produce a single write.
			_Target.GetTargetModel().SaveModifiedProjectFile();
		}

		/// <summary>
		/// Describes target-specific linker settings (like linker flags etc).
		/// </summary>
		public class LinkerGeneral : TargetSettingsObject
		{
			public LinkerGeneral(PipelineTargetItem targetItem)
			{
				_Target = targetItem;
			}

			/// <summary>
			/// Despite its name, this property returns the PRIVATE-scope 'target_link_libraries'
			/// list, which affects only this target and not targets linking it.
			/// </summary>
			[PropertyDescription("Linked Libraries", "Specifies the names of the libraries linked with the target (corresponds to the 'target_link_libraries' statement) separated with ';'.")]
			public CompilerOption PreprocessorDefinitions
			{
				get
				{
					// The second argument selects the scope keyword, so this reads only the
					// PRIVATE entries of the statement.
					return _Target.GetTargetModel().QueryProperty("target_link_libraries", "PRIVATE");
				}
			}
		}

		/// <summary>
		/// Describes all build settings (defines, libs, include dirs, compiler flags) in PUBLIC scope.
		/// These settings are applied to both target itself and the targets linking it.
		/// </summary>
		public class ExportedPublic : TargetSettingsObject
		{
			/// <summary>
			/// Each settings class holds no state of its own; every property re-queries the target
			/// model, so values reflect the latest in-memory edits.
			/// </summary>
			public ExportedPublic(PipelineTargetItem targetItem)
			{
				_Target = targetItem;
			}

			[PropertyDescription("Preprocessor Definitions", "Specifies preprocessor definitions that will apply for all targets referencing this target AND this target.")]
			public virtual CompilerOption PreprocessorDefinitions
			{
				get
				{
					// PUBLIC scope applies both to this target and to its consumers, unlike the
					// INTERFACE variants below.
					return _Target.GetTargetModel().QueryProperty("target_compile_definitions", "PUBLIC");
				}
			}

			[PropertyDescription("Additional Include Directories", "Specifies include directories that will apply for all targets referencing this target AND this target.")]
			public virtual CompilerOption IncludeDirectories
			{
				get
				{
					return _Target.GetTargetModel().QueryProperty("target_include_directories", "PUBLIC");
				}
			}

			[PropertyDescription("Additional CFLAGS", "Specifies CFLAGS that will apply for all targets referencing this target AND this target.")]
			public virtual CompilerOption CompileOptions
			{
				get
				{
					return _Target.GetTargetModel().QueryProperty("target_compile_options", "PUBLIC");
				}
			}

			[PropertyDescription("Additional Libraries", "Specifies libraries that will linked with all targets referencing this target AND this target.")]
			public virtual CompilerOption AdditionalLibraries
			{
				get
				{
					return _Target.GetTargetModel().QueryProperty("target_link_libraries", "PUBLIC");
				}
			}
		}

		/// <summary>
		/// Describes all build settings (defines, libs, include dirs, compiler flags) in INTERFACE scope.
		/// These settings are applied to the targets linking this target but NOT to this target itself.
		/// </summary>
		public class ExportedInterface : TargetSettingsObject
		{
			public ExportedInterface(PipelineTargetItem targetItem)
			{
				_Target = targetItem;
			}

			[PropertyDescription("Preprocessor Definitions", "Specifies preprocessor definitions that will apply for all targets referencing this target EXCEPT this target itself.")]
			public virtual CompilerOption PreprocessorDefinitions
			{
				get
				{
					// INTERFACE scope reaches only consumers; moving a value here from PUBLIC
					// stops it from affecting this target's own build.
					return _Target.GetTargetModel().QueryProperty("target_compile_definitions", "INTERFACE");
				}
			}

			[PropertyDescription("Additional Include Directories", "Specifies include directories that will apply for all targets referencing this target EXCEPT this target itself.")]
			public virtual CompilerOption IncludeDirectories
			{
				get
				{
					return _Target.GetTargetModel().QueryProperty("target_include_directories", "INTERFACE");
				}
			}

			[PropertyDescription("Additional CFLAGS", "Specifies CFLAGS that will apply for all targets referencing this target EXCEPT this target itself.")]
			public virtual CompilerOption CompileOptions
			{
				get
				{
					return _Target.GetTargetModel().QueryProperty("target_compile_options", "INTERFACE");
				}
			}

			[PropertyDescription("Additional Libraries", "Specifies libraries that will linked with all targets referencing this target EXCEPT this target itself.")]
			public virtual CompilerOption AdditionalLibraries
			{
				get
				{
					return _Target.GetTargetModel().QueryProperty("target_link_libraries", "INTERFACE");
				}
			}

		}
	}
}
