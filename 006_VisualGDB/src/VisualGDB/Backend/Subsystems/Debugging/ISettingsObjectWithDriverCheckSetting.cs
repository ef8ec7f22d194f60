/*
 * Exposes a read-write flag for whether interface drivers are checked.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
	public interface ISettingsObjectWithDriverCheckSetting
	{
		bool CheckInterfaceDrivers { get; set; }
	}
}
