/*
 * Chooses the item template for connection settings in a list: an SSHConnectionSettings item gets
 * the SSH template, and every other item, null included, gets null.
 */
using System.Windows;
using VisualTTY;
using System.Windows.Controls;

namespace SmarTTY.GUI
{
    public class ConnectionTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SSH { get; set; }
        public DataTemplate Serial { get; set; }
        public DataTemplate Telnet { get; set ; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if(item is SSHConnectionSettings)
            {
                return SSH;
            }
            return null;
        }
    }
}
