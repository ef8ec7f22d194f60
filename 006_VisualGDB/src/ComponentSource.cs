using System;
using VisualGDB.WPF.Embedded;

/// <summary>
/// The source of an ESP-IDF component: the folder its sources are in, and the versions of it that
/// can be asked about (the folder holds one; "" names it).
/// </summary>
internal class ComponentSource
{
	/// <summary>The component's folder; null when the component has none.</summary>
	public readonly string Folder;

	public ComponentSource(string folder)
	{
		Folder = folder;
	}

	/// <summary>The version of the given name; "" (or null) is the version the folder holds.</summary>
	public ComponentVersion GetVersion(string name) => new ComponentVersion(this, string.IsNullOrEmpty(name) ? null : name);

	/// <summary>One version of a component's sources.</summary>
	public class ComponentVersion
	{
		public readonly ComponentSource Source;
		/// <summary>The version's name; null for the version the folder holds.</summary>
		public readonly string Name;

		public ComponentVersion(ComponentSource source, string name)
		{
			Source = source;
			Name = name;
		}

		/// <summary>
		/// True when this version is the one that comes with the given SDK checkout: the component's
		/// folder lies in the checkout's "components" folder (and a named version matches the
		/// checkout's version). No checkout or no folder: false.
		/// </summary>
		public bool IsInstalledIn(IDFCheckoutDatabase.IDFCheckout checkout)
		{
			if (checkout == null || string.IsNullOrEmpty(checkout.Subdirectory) || string.IsNullOrEmpty(Source?.Folder))
				return false;
			if (Name != null && Name != checkout.Version)
				return false;
			string folder = "/" + Source.Folder.Replace('\\', '/').Trim('/') + "/";
			string components = "/" + checkout.Subdirectory.Replace('\\', '/').Trim('/') + "/components/";
			return folder.IndexOf(components, StringComparison.InvariantCultureIgnoreCase) >= 0;
		}
	}
}
