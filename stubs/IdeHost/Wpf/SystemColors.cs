// Stands for WPF's resource keys of the system colours (PresentationFramework's SystemColors and
// ResourceKey), which Mono lacks: each key names its system brush, and a WPF resource lookup by the
// key would find that brush.
using System.Reflection;
using System.Windows.Markup;

namespace System.Windows
{
    public abstract class ResourceKey : MarkupExtension
    {
        public abstract Assembly Assembly { get; }

        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    public static class SystemColors
    {
        sealed class SystemResourceKey : ResourceKey
        {
            readonly string _Name;
            public SystemResourceKey(string name) { _Name = name; }
            public override Assembly Assembly => null;
            public override string ToString() => _Name;
        }

        public static ResourceKey ActiveBorderBrushKey { get; } = new SystemResourceKey("ActiveBorderBrush");
        public static ResourceKey ControlBrushKey { get; } = new SystemResourceKey("ControlBrush");
        public static ResourceKey ControlDarkBrushKey { get; } = new SystemResourceKey("ControlDarkBrush");
        public static ResourceKey ControlLightBrushKey { get; } = new SystemResourceKey("ControlLightBrush");
        public static ResourceKey ControlTextBrushKey { get; } = new SystemResourceKey("ControlTextBrush");
        public static ResourceKey HighlightBrushKey { get; } = new SystemResourceKey("HighlightBrush");
        public static ResourceKey HighlightTextBrushKey { get; } = new SystemResourceKey("HighlightTextBrush");
        public static ResourceKey MenuHighlightBrushKey { get; } = new SystemResourceKey("MenuHighlightBrush");
        public static ResourceKey WindowBrushKey { get; } = new SystemResourceKey("WindowBrush");
    }
}
