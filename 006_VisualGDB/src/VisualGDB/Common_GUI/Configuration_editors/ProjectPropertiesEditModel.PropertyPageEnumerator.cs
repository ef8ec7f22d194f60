using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        private abstract partial class ConfigExporter
        {
            /// <summary>
            /// The text lines a page shows, for searching the pages: the page title, then the
            /// captions, labels and headings of its controls (a page not made yet gives only its
            /// title). Page is the page; each enumeration walks the page as it is at that time.
            /// </summary>
            private class PropertyPageEnumerator : IEnumerable<string>
            {
                /// <summary>
                /// The page whose lines are listed.
                /// </summary>
                public ConfigExporter Page;

                /// <summary>
                /// state is -2 for a sequence that is not being enumerated yet (the only state a new
                /// sequence has); any other value is rejected.
                /// </summary>
                public PropertyPageEnumerator(int state)
                {
                    if (state != -2)
                        throw new ArgumentOutOfRangeException(nameof(state));
                }

                public IEnumerator<string> GetEnumerator()
                {
                    var page = Page;
                    if (page == null)
                        yield break;
                    if (!string.IsNullOrEmpty(page.Text))
                        yield return page.Text;

                    if (page.WPFControl is DependencyObject wpf)
                    {
                        foreach (var line in WalkWpf(wpf))
                            yield return line;
                    }
                    else if (page.projectBackend?.Control is System.Windows.Forms.Control forms)
                    {
                        foreach (var line in WalkForms(forms))
                            yield return line;
                    }
                }

                IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

                static IEnumerable<string> WalkWpf(DependencyObject element)
                {
                    string text = null;
                    if (element is TextBlock block)
                        text = block.Text;
                    else if (element is HeaderedContentControl headered && headered.Header is string header)
                        text = header;
                    else if (element is ContentControl content && content.Content is string caption)
                        text = caption;
                    if (!string.IsNullOrWhiteSpace(text))
                        yield return text.Trim();

                    foreach (var child in LogicalTreeHelper.GetChildren(element))
                        if (child is DependencyObject d)
                            foreach (var line in WalkWpf(d))
                                yield return line;
                }

                static IEnumerable<string> WalkForms(System.Windows.Forms.Control control)
                {
                    if ((control is System.Windows.Forms.Label || control is System.Windows.Forms.ButtonBase || control is System.Windows.Forms.GroupBox) && !string.IsNullOrWhiteSpace(control.Text))
                        yield return control.Text.Trim();
                    foreach (System.Windows.Forms.Control child in control.Controls)
                        foreach (var line in WalkForms(child))
                            yield return line;
                }
            }
        }
    }
}
