/*
 * Abstract base that passes a project, a display name, two images, the wrapped object and an
 * optional flag on to FileItemBase, always adding a new ExpandOptions.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;

internal abstract class ProjectSubsystemSettingsBase2<_UnderlyingType> : FileItemBase<_UnderlyingType, ConfiguredProject, Images.ImageIndex, BuildTargetNode> where _UnderlyingType : class
{
	protected ProjectSubsystemSettingsBase2(ConfiguredProject project, string name, Images.ImageIndex image, Images.ImageIndex secondaryImage, _UnderlyingType underlyingObject, bool flag = false)
		: base(project, name, image, secondaryImage, new ExpandOptions(), underlyingObject, flag)
	{
	}
}
