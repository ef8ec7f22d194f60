using System;
using System.Windows.Forms;
using BSPEngine;
using GalleRio;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Wizard.Toolchains;

internal partial class ProjectFileContext
{
	/// <summary>
	/// The Qt step of the toolchain page for a QMake project: the user picks the Qt version and
	/// the mkspecs (or a cross-toolchain's own qmake) in the Qt settings form, and a missing
	/// mkspecs directory is asked from the build machine's qmake.
	/// </summary>
	public class MkspecsLocator : IToolchainValidator, IToolFlagsResolver
	{
		QtConfigurationSettings _Settings;

		public MkspecsLocator(QtConfigurationSettings settings)
		{
			_Settings = settings ?? new QtConfigurationSettings();
		}

		/// <summary>A template's build-system variant names the Qt version ("qt4", "qt5"); anything else keeps Qt 5.</summary>
		public MkspecsLocator(string buildSystemVariant)
			: this(new QtConfigurationSettings())
		{
			if (buildSystemVariant != null && buildSystemVariant.IndexOf("4", StringComparison.Ordinal) >= 0)
				_Settings.QtVersion = QtConfigurationSettings.QtVersionType.Qt4;
		}

		public string Name => "Click here to configure Qt settings";

		/// <summary>Cancelling the form rejects the toolchain and keeps the settings as they were.</summary>
		public bool IsCompatible(TargetController buildHost, TargetController targetHost, ToolchainDefinition toolchain)
		{
			using (var form = new CrossQMakeSettingsForm(buildHost) { Configuration = _Settings })
			{
				if (form.ShowDialog() != DialogResult.OK)
					return false;
				_Settings = form.Configuration;
			}
			return true;
		}

		public IFileTransferSettings Create()
		{
			return _Settings;
		}

		/// <summary>
		/// Fills in the mkspecs directory from the build machine when none was chosen; the flags
		/// are returned as they are.
		/// </summary>
		public ToolFlags ResolveFlags(TargetController buildHost, TargetController targetHost, ManagedToolchain toolchain, ToolFlags flags, IGuiDispatcher dispatcher)
		{
			if (string.IsNullOrEmpty(_Settings.QMakeSpec) && _Settings.QtVersion != QtConfigurationSettings.QtVersionType.Manual)
				_Settings.QMakeSpec = GetDefaultMkspecsDirectory(buildHost, _Settings.QtVersion == QtConfigurationSettings.QtVersionType.Qt4 ? 4 : 5);
			return flags;
		}

		/// <summary>
		/// The mkspecs directory of the given Qt major version on the machine, as its qmake reports
		/// it (qmake-qt4 for Qt 4); without a machine or an answer, the distribution's usual place.
		/// </summary>
		public static string GetDefaultMkspecsDirectory(TargetController host, int qtMajorVersion)
		{
			string qmake = qtMajorVersion == 4 ? "qmake-qt4" : "qmake";
			string reported = host?.ExecuteFirstLine(qmake, "-query QMAKE_MKSPECS", null, null, -1, true);
			if (!string.IsNullOrEmpty(reported) && reported.StartsWith("/"))
				return reported.Trim();
			return qtMajorVersion == 4 ? "/usr/share/qt4/mkspecs" : "/usr/lib/qt5/mkspecs";
		}
	}
}
