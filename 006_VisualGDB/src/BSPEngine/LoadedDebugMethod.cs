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
			/// The package the method came from; null for methods a BSP lists itself.
			/// </summary>
			public EmbeddedDebugPackage Package;

			/// <summary>
			/// Why the method's controller class could not be loaded; null when it loaded or the
			/// method names none.
			/// </summary>
			public Exception LoadException;

			/// <summary>
			/// Loads the controller class the method names ("Type" or "Type, Assembly") from the
			/// package's extension assembly and keeps what it implements as Controller, Extension
			/// and LiveMemoryEngine. A failure is kept in LoadException rather than thrown, so the
			/// method still shows and says why it cannot be used.
			/// </summary>
			public void LoadExtension()
			{
				string className = Method?.ControllerClass;
				if (string.IsNullOrEmpty(className))
					return;
				try
				{
					string typeName = className.Split(',')[0].Trim();
					Type type = null;
					if (Package?.ExtensionDLL != null && Directory != null)
					{
						var assembly = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(Directory, Package.ExtensionDLL));
						type = assembly.GetType(typeName, false);
					}
					if (type == null)
						type = Type.GetType(className, false);
					if (type == null)
						throw new TypeLoadException("Cannot find " + className + (Package?.ExtensionDLL != null ? " in " + Package.ExtensionDLL : ""));
					object instance = Activator.CreateInstance(type);
					Controller = instance as IDebugMethodController;
					Extension = instance as IDebugMethodExtension;
					LiveMemoryEngine = instance as ILiveMemoryEngine;
					if (Controller == null && Extension == null && LiveMemoryEngine == null)
						throw new InvalidCastException(className + " is not a debug method controller");
				}
				catch (Exception ex)
				{
					LoadException = ex;
				}
			}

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
