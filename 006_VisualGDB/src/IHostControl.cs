/*
 * Hosts a Windows Forms control and lets its title be set.
 */
using System.Windows.Forms;

public interface IHostControl {
    void SetTitle(string title);
    Control HostedControl { get; }
}
