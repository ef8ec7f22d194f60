using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Shell;

public abstract partial class OptionsPage : DialogPage
{
    private partial class FieldPropertyDescriptor
    {
        /// <summary>
        /// Describes one settings field for the property grid. <paramref name="path"/> leads from
        /// the settings object to the object holding the field; a field of a nested structure
        /// gets its parent field's name as its category unless it names one itself. Returns null
        /// for fields marked as not browsable.
        /// </summary>
        public static FieldPropertyDescriptor Create2(OptionsPage page, FieldInfo field, object settings, FieldInfo[] path, FieldInfo parentField, object defaultSettings)
        {
            Attribute[] attributes = field.GetCustomAttributes(true).OfType<Attribute>().ToArray();
            if (attributes.OfType<BrowsableAttribute>().Any(a => !a.Browsable))
                return null;

            if (parentField != null && !attributes.OfType<CategoryAttribute>().Any())
            {
                string category = parentField.GetCustomAttributes(true).OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName ?? parentField.Name;
                attributes = attributes.Concat(new Attribute[] { new CategoryAttribute(category) }).ToArray();
            }

            object defaultValue = null;
            if (defaultSettings != null)
            {
                object container = ReadPath(defaultSettings, path);
                if (container != null)
                    defaultValue = field.GetValue(container);
            }

            return new FieldPropertyDescriptor(page, field, settings, path, field.Name, attributes, defaultValue, null);
        }

        /// <summary>Follows the fields of the path from the root object; null if a link is null.</summary>
        static object ReadPath(object root, FieldInfo[] path)
        {
            object current = root;
            foreach (FieldInfo link in path ?? new FieldInfo[0])
            {
                if (current == null)
                    return null;
                current = link.GetValue(current);
            }
            return current;
        }

        public override object GetValue(object component)
        {
            object container = ReadPath(obj, children);
            return container == null ? null : field.GetValue(container);
        }

        /// <summary>
        /// Structures along the path are held boxed while the field is set and are then written
        /// back link by link, so the change reaches the settings object.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            FieldInfo[] path = children ?? new FieldInfo[0];
            object[] chain = new object[path.Length + 1];
            chain[0] = obj;
            for (int i = 0; i < path.Length; i++)
            {
                chain[i + 1] = path[i].GetValue(chain[i]);
                if (chain[i + 1] == null)
                    return;
            }

            field.SetValue(chain[path.Length], value);
            for (int i = path.Length - 1; i >= 0; i--)
                path[i].SetValue(chain[i], chain[i + 1]);

            OnValueChanged(component, EventArgs.Empty);
        }
    }
}
