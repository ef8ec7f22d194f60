using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;

/// <summary>
/// The targets of an ESP-IDF CMake project sorted the way its tree shows them: the application
/// executable, the main component, and the groups of SDK components, the project's other
/// components and the remaining targets.
/// </summary>
internal class EspIdfTargetInfo
{
	/// <summary>The application (the first executable target).</summary>
	public CMakeCodeModel.Target MainTarget;

	/// <summary>The project's main component ("main" or the first component of the project).</summary>
	public CMakeCodeModel.Target MainComponent;

	public readonly ExecutableTarget IdfComponents = new ExecutableTarget(TargetType.IDFComponent);
	public readonly ExecutableTarget CustomComponents = new ExecutableTarget(TargetType.CustomComponent);
	public readonly ExecutableTarget ExtraTargets = new ExecutableTarget(TargetType.OtherTarget);
}
