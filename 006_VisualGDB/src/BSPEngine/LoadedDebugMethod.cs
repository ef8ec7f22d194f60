using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace BSPEngine
{
	public partial class LoadedBSP
	{
		/// <summary>
		/// The code a package may bring for a debug method; each is null when it brings none.
		/// </summary>
		public partial class LoadedDebugMethod
		{
			public IDebugMethodController Controller;
			public IDebugMethodExtension Extension;
			public ILiveMemoryEngine LiveMemoryEngine;

			/// <summary>
			/// Reads a saved method configuration. An element with xsi:type holds a settings object of
			/// one of the controller's settings types; one without it holds a key/value list, returned
			/// as a Dictionary&lt;string, string&gt;. Null gives null; an unknown type throws.
			/// </summary>
			public object LoadConfigurationObject(XmlElement configuration)
			{
				if (configuration == null)
					return null;
				var root = new XmlRootAttribute(configuration.Name);
				using (var reader = new XmlNodeReader(configuration))
				{
					if (string.IsNullOrEmpty(configuration.GetAttribute("type", XmlSchema.InstanceNamespace)))
						return ((PropertyDictionary)new XmlSerializer(typeof(PropertyDictionary), null, new Type[0], root, null).Deserialize(reader)).ToDictionary();
					var types = Controller?.TypeProvider?.SettingsObjectTypes ?? new Type[0];
					var result = new XmlSerializer(typeof(object), null, types, root, null).Deserialize(reader);
					// A type the controller does not list comes out as raw nodes.
					if (result is XmlNode[])
						throw new InvalidOperationException("Unknown debug method settings type: " + configuration.GetAttribute("type", XmlSchema.InstanceNamespace));
					return result;
				}
			}
		}
	}
}
