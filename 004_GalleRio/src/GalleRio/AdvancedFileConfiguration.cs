/*
 * Collects per-file settings, each of which can be tied to a configuration name.
 */
using System.Collections.Generic;

namespace GalleRio
{
	public class AdvancedFileConfiguration
	{
		public List<ConditionalSetting> Settings;

		/// <summary>
		/// The list is created on the first add, so Settings stays null until then.
		/// </summary>
		public void AddSetting(string name, string value, string configurationCondition = null)
		{
			if (Settings == null)
				Settings = new List<ConditionalSetting>();
			Settings.Add(new ConditionalSetting() { SettingName = name, SettingValue = value, ConfigurationName = configurationCondition });
		}
	}
}
