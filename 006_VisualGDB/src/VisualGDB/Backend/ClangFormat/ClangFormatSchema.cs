/*
 * XML-serializable schema of clang-format options. Each entry has an internal name, short and
 * detailed descriptions, and a kind: boolean, integer, string, enum with named values, or struct
 * with nested entries. Detailed descriptions are embedded in the XML as XAML FlowDocuments by
 * custom read and write methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Schema;
using MeldeTia.Tools;

namespace VisualGDB.Backend.ClangFormat
{
    public class ClangFormatSchema
    {
        public List<Entry> Entries = new List<Entry>();
        public class DocumentableObject
        {
            public DocumentationWrapper DetailedDescription;
            public string SingleLineDescription;
        }
        public class DocumentationWrapper : IXmlSerializable
        {
            [XmlIgnore]
            public FlowDocument Document;

            public XmlSchema GetSchema() { return null; }

            /// <summary>
            /// The subtree reader is moved onto the element so XamlReader can load it. Skip then
            /// moves the outer reader past the whole element, so deserialization continues with the
            /// next sibling.
            /// </summary>
            public void ReadXml(XmlReader reader)
            {
                XmlReader RI = reader.ReadSubtree();
                RI.Read();
                Document = XamlReader.Load(RI) as FlowDocument;
                reader.Skip();
            }

            public void WriteXml(XmlWriter writer)
            {
                XamlWriter.Save(Document, writer);
            }
        }

        /// <summary>
        /// These attributes let XmlSerializer read and write the derived entry kinds held in
        /// List&lt;Entry&gt;. The nested names Boolean, String and Enum hide the System types of
        /// the same names inside Entry.
        /// </summary>
        [XmlInclude(typeof(Boolean))]
        [XmlInclude(typeof(Integral))]
        [XmlInclude(typeof(String))]
        [XmlInclude(typeof(Enum))]
        [XmlInclude(typeof(Struct))]
        public abstract class Entry : DocumentableObject
        {
            public string InternalName;
            public class Boolean : Entry { }
            public class Integral : Entry { }
            public class String : Entry { }

            public class Enum : Entry
            {
                public List<NamedDocumentableObject> Values = new List<NamedDocumentableObject>();
            }

            public class NamedDocumentableObject : DocumentableObject
            {
                public string Name;
            }

            public class Struct:Entry
            {
                public List<Entry> Contents = new List<Entry>();
            }
        }
    }
}
