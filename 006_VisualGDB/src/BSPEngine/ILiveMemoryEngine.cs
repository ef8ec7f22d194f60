/*
 * A factory that creates a live memory evaluator for one configured MCU and debug method.
 */
namespace BSPEngine
{
	public interface ILiveMemoryEngine
	{
		ILiveMemoryEvaluator CreateLiveMemoryEvaluator(LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method);
	} 
}
