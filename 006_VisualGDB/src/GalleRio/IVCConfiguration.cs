/*
 * Read access to design-time MSBuild results: a result gives target outputs, and each output lists
 * items with a relative path and metadata.
 */
using GalleRio.CppEngine;
using System.Collections.Generic;

namespace GalleRio
{
	public interface IMSBuildResultWrapper { IMSBuildTargetOutput GetTargetOutput(string targetName); }

	public interface IMSBuildTargetItem { string RelativePath { get; } string GetMetadata(string key); }

	public interface IMSBuildTargetOutput { IEnumerable<IMSBuildTargetItem> Items { get; } }
}
