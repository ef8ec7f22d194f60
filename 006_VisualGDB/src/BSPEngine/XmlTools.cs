using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// Loads and saves the XML definition files (BSP.xml, toolchain.xml, EFP.xml, ...) through XmlSerializer.
	/// extraTypes lists the derived types that may stand in polymorphic fields.
	/// </summary>
	public static class XmlTools
	{
		public delegate void FileExceptionHandler(string fileName, Exception ex);

		static XmlSerializer CreateSerializer(Type type, Type[] extraTypes, XmlRootAttribute root = null)
		{
			return new XmlSerializer(type, null, extraTypes ?? new Type[0], root, null);
		}

		public static T LoadObject<T>(string fileName, params Type[] extraTypes)
		{
			using (var fs = File.OpenRead(fileName))
				return LoadObjectFromStream<T>(fs, extraTypes);
		}

		/// <summary>Reads an object from XML already in memory (e.g. a downloaded reply).</summary>
		public static T LoadObject<T>(byte[] data, params Type[] extraTypes)
		{
			using (var stream = new MemoryStream(data))
				return LoadObjectFromStream<T>(stream, extraTypes);
		}

		public static T LoadObjectFromStream<T>(Stream stream, params Type[] extraTypes)
		{
			return (T)CreateSerializer(typeof(T), extraTypes).Deserialize(stream);
		}

		public static T LoadObjectFromString<T>(string text, params Type[] extraTypes)
		{
			using (var reader = new StringReader(text))
				return (T)CreateSerializer(typeof(T), extraTypes).Deserialize(reader);
		}

		/// <summary>
		/// Writes to a temporary file first, so a failed save leaves the previous file in place.
		/// </summary>
		public static void SaveObject(object obj, string fileName, params Type[] extraTypes)
		{
			string tmp = fileName + ".tmp";
			using (var fs = File.Create(tmp))
				SaveObjectToStream(obj, fs, extraTypes);
			if (File.Exists(fileName))
				File.Delete(fileName);
			File.Move(tmp, fileName);
		}

		public static void SaveObjectToStream(object obj, Stream stream, params Type[] extraTypes)
		{
			using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false }))
				CreateSerializer(obj.GetType(), extraTypes).Serialize(writer, obj);
		}

		public static string SaveObjectToString(object obj, params Type[] extraTypes)
		{
			var sw = new StringWriter();
			using (var writer = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
				CreateSerializer(obj.GetType(), extraTypes).Serialize(writer, obj);
			return sw.ToString();
		}

		/// <summary>
		/// Serializes the object as an element named elementName. With includeType the element carries
		/// xsi:type, so a reader can tell the settings class without knowing it in advance.
		/// </summary>
		public static XmlElement SaveObjectToNode(object obj, string elementName, bool includeType = true)
		{
			if (obj == null)
				return null;
			var doc = new XmlDocument();
			using (var writer = doc.CreateNavigator().AppendChild())
			{
				var root = new XmlRootAttribute(elementName);
				if (includeType)
					CreateSerializer(typeof(object), new[] { obj.GetType() }, root).Serialize(writer, obj);
				else
					CreateSerializer(obj.GetType(), null, root).Serialize(writer, obj);
			}
			return doc.DocumentElement;
		}

		/// <summary>
		/// Reads an object stored as an XML element (as SaveObjectToNode writes it with
		/// includeType false): the element's name is taken as the root, whatever it is. Null gives
		/// the default of T.
		/// </summary>
		public static T LoadObject<T>(XmlElement node, params Type[] extraTypes)
		{
			if (node == null)
				return default(T);
			using (var reader = new XmlNodeReader(node))
				return (T)CreateSerializer(typeof(T), extraTypes, new XmlRootAttribute(node.LocalName) { Namespace = node.NamespaceURI }).Deserialize(reader);
		}

		/// <summary>
		/// Drops a leading byte-order mark and anything before the first markup or data character, so
		/// text read with File.ReadAllText parses from its first real character.
		/// </summary>
		public static string NormalizeXML(string text)
		{
			if (text == null)
				return null;
			return text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\0');
		}

		/// <summary>
		/// Base of objects that a SerializableObjectCollection keeps one a file; FileName is the file
		/// the object came from or was last saved to.
		/// </summary>
		public abstract class SerializableObjectWithFileNameTracking
		{
			[XmlIgnore]
			public string FileName;
		}

		/// <summary>
		/// The objects stored in one directory, one file each with the given extension.
		/// </summary>
		public class SerializableObjectCollection<T> where T : SerializableObjectWithFileNameTracking
		{
			readonly string _Directory, _Extension;
			readonly Func<T, string> _NameSelector;
			readonly FileExceptionHandler _ExceptionHandler;

			public SerializableObjectCollection(string directory, string extension, Func<T, string> nameSelector, FileExceptionHandler exceptionHandler)
			{
				_Directory = directory;
				_Extension = extension;
				_NameSelector = nameSelector;
				_ExceptionHandler = exceptionHandler;
			}

			/// <summary>
			/// A file that does not load is reported to the exception handler and skipped.
			/// </summary>
			public List<T> LoadAll()
			{
				var result = new List<T>();
				if (!Directory.Exists(_Directory))
					return result;
				foreach (var fn in Directory.GetFiles(_Directory, "*" + _Extension))
				{
					try
					{
						var obj = LoadObject<T>(fn);
						obj.FileName = fn;
						result.Add(obj);
					}
					catch (Exception ex)
					{
						_ExceptionHandler?.Invoke(fn, ex);
					}
				}
				return result;
			}

			/// <summary>
			/// A new object gets a file named after it; characters not allowed in file names become '_'.
			/// </summary>
			public bool Save(T obj, Action<Exception> exceptionHandler)
			{
				try
				{
					if (obj.FileName == null)
					{
						string name = _NameSelector(obj) ?? "";
						foreach (var c in Path.GetInvalidFileNameChars())
							name = name.Replace(c, '_');
						obj.FileName = Path.Combine(_Directory, name + _Extension);
					}
					Directory.CreateDirectory(Path.GetDirectoryName(obj.FileName));
					SaveObject(obj, obj.FileName);
					return true;
				}
				catch (Exception ex)
				{
					exceptionHandler?.Invoke(ex);
					return false;
				}
			}
		}
	}
}
