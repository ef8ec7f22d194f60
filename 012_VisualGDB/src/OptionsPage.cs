/*
 * Builds an options page's property grid from the fields of a settings object by reflection
 * instead of from declared properties. The first read of AutomationObject walks the fields of
 * SettingsFieldInfo's type and creates a FieldPropertyDescriptor for each kept field. It then
 * installs a TypeDescriptionProvider on this instance that reports exactly those descriptors.
 * SaveSettingsToStorage hands saving to ReflectableSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using CppEngine.Statements;
using Microsoft.VisualStudio.Shell;
using GalleRio.Settings;

public abstract partial class OptionsPage : DialogPage
{
    private bool propertiesBuilt;

    protected abstract IReflectableSettings ReflectableSettings { get; }

    protected abstract bool ReflectNestedFields { get; }

    protected abstract FieldInfo SettingsFieldInfo { get; }

    public override object AutomationObject
    {
        get
        {
            // Built once. While ReflectableSettings is null the getter returns null without
            // setting the flag, so the build is retried on the next read.
            if (!propertiesBuilt)
            {
                IReflectableSettings settings = ReflectableSettings;
                if (settings == null)
                    return null;

                object defaultSettings = settings.GetDefaultSettings();
                FieldInfo settingsField = SettingsFieldInfo;
                List<PropertyDescriptor> properties = new List<PropertyDescriptor>();

                foreach (FieldInfo @field in settingsField.FieldType.GetFields())
                {
                    if (@field.IsStatic || settings.ShouldSkipReflectingField(@field))
                        continue;

                    // When ReflectNestedFields is true, value-type, non-enum fields whose type
                    // comes from the settings assembly or the StatementFormattingSettings assembly
                    // are flattened one level. For example, a struct field Formatting with fields
                    // A and B yields two descriptors whose field path is settingsField then
                    // Formatting.
                    bool expandNested = ReflectNestedFields &&
                                        @field.FieldType.IsValueType &&
                                        (@field.FieldType.Assembly == settingsField.FieldType.Assembly || @field.FieldType.Assembly == typeof(StatementFormattingSettings).Assembly) &&
                                        !@field.FieldType.IsEnum;

                    if (expandNested)
                    {
                        foreach (FieldInfo nestedField in @field.FieldType.GetFields())
                        {
                            if (nestedField.IsStatic || settings.ShouldSkipReflectingField(nestedField))
                                continue;

                            try
                            {
                                var descriptor = FieldPropertyDescriptor.Create2(this, nestedField, settings, new FieldInfo[] { settingsField, @field }, @field, defaultSettings);
                                if (descriptor != null)
                                    properties.Add(descriptor);
                            }
                            catch (Exception ex)
                            {
                                // A nested field whose descriptor cannot be created is reported
                                // and skipped; exceptions from top-level fields are not caught
                                // here.
                                ErrorReporter2.y(ex);
                            }
                        }
                    }
                    else
                    {
                        var descriptor = FieldPropertyDescriptor.Create2(this, @field, settings, new FieldInfo[] { settingsField }, null, defaultSettings);
                        if (descriptor != null)
                            properties.Add(descriptor);
                    }
                }

                // The provider is attached to this instance only, and only when at least one
                // descriptor was made.
                if (properties.Count > 0)
                    TypeDescriptor.AddProvider(new ReflectedTypeDescriptionProvider(properties), this);

                propertiesBuilt = true;
            }
            return this;
        }
    }

    public override void SaveSettingsToStorage()
    {
        ReflectableSettings?.Save();
    }

    public override void LoadSettingsFromStorage()
    {
    }

    protected OptionsPage()
    {
    }

    private class ReflectedTypeDescriptionProvider : TypeDescriptionProvider
    {
        private readonly List<PropertyDescriptor> properties;

        public ReflectedTypeDescriptionProvider(List<PropertyDescriptor> properties)
        {
            this.properties = properties;
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            ICustomTypeDescriptor baseDescriptor = base.GetTypeDescriptor(objectType, instance);
            return new ReflectedCustomTypeDescriptor(baseDescriptor, properties);
        }

        private class ReflectedCustomTypeDescriptor : CustomTypeDescriptor
        {
            private readonly List<PropertyDescriptor> reflectedProperties;

            public ReflectedCustomTypeDescriptor(ICustomTypeDescriptor parent, List<PropertyDescriptor> properties)
                : base(parent)
            {
                reflectedProperties = properties;
            }

            public override PropertyDescriptorCollection GetProperties()
            {
                // Builds a new collection from the shared list on each call.
                return new PropertyDescriptorCollection(reflectedProperties.ToArray());
            }

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // The attribute filter is ignored, so every reflected descriptor is returned.
                return GetProperties();
            }
        }
    }
}
