/*
 * Settings that can be saved, that supply defaults, and that choose which fields to skip when
 * reflected over.
 */
using System.Reflection;

namespace GalleRio.Settings
{
	public interface IReflectableSettings
	{
		bool ShouldSkipReflectingField(FieldInfo fld);
		void Save();
		object GetDefaultSettings();
	}
}
