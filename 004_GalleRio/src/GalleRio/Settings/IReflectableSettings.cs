/*
 * Describes settings that are read and written through reflection over their fields.
 * ShouldSkipReflectingField excludes single fields, Save persists the settings, and
 * GetDefaultSettings returns the defaults as an object.
 */
using System.Windows;
using System.Xml.Serialization;
using System.IO.Packaging;
using System.Reflection;
using System.Security.Cryptography;

namespace GalleRio.Settings
{
	public interface IReflectableSettings
	{
		bool ShouldSkipReflectingField(FieldInfo fld);
		void Save();
		object GetDefaultSettings();
	}
}
