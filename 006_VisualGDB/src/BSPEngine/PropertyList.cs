using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// The settings a BSP, MCU, framework or toolchain lets a project choose, in groups.
	/// </summary>
	public class PropertyList
	{
		public List<PropertyGroup> PropertyGroups = new List<PropertyGroup>();
	}
}
