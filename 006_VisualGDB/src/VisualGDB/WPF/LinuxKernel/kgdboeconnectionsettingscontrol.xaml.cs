/*
 * Provides a WPF user control and its nested controller for editing kernel debug settings over a
 * network (KGDBoE). The controller keeps each setting in a property whose setter raises
 * PropertyChanged and SettingsChanged. The Settings getter builds a KGDBoE object and sends null
 * for the interface or IP whenever its Auto flag is on. The setter maps the values back and treats
 * a null or empty value as automatic. SetDebugContext leaves the state unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using System.Net;

namespace VisualGDB.WPF.LinuxKernel
{
  /// <summary>
  /// Interaction logic for KGDBoEConnectionSettingsControl.xaml
  /// </summary>
  public partial class KGDBoEConnectionSettingsControl : System.Windows.Controls.UserControl
  {
    public KGDBoEConnectionSettingsControl()
    {
      InitializeComponent();
    }

    public class ControllerImpl : IKernelConnectionSettingsControl, INotifyPropertyChanged
    {
      public string Title { get { return "Debug a physical machine over network (KGDBoE)"; } }
      public string ShortLabel { get { return "Ethernet"; } }
      public KernelConnectionModeIcon Icon { get { return KernelConnectionModeIcon.Ethernet; } }
      public void SetDebugContext(KernelDebugContext ctx)
      {
      }

      /// <summary>
      /// These are the values used until Settings is assigned: automatic interface and IP,
      /// multi-core disabled, and port 31337.
      /// </summary>
      private bool _AutoNetworkInterface = true;
      private bool _AutoIPAddress = true;
      private bool _DisableMultiCore = true;
      private int _PortNumber = 31337;

      #region INotifyPropertyChanged Members

      public event PropertyChangedEventHandler PropertyChanged;
      public event EventHandler SettingsChanged;

      private void OnPropertyChanged(string name)
      {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        SettingsChanged?.Invoke(this, EventArgs.Empty);
      }

      #endregion

      #region IKernelConnectionSettingsControl Members


      public VisualGDB.LinuxKernel.Subsystems.KernelConnectionSettings Settings
      {
        get {
          KernelConnectionSettings.KGDBoE ret = new KernelConnectionSettings.KGDBoE();

          // With an Auto flag on, null is sent. The explicit text stays in its property, so
          // unchecking the flag brings that text back.
          ret.DeviceName = AutoNetworkInterface ? null : ExplicitNetworkInterface;
          ret.Port = PortNumber;
          ret.ForcedSingleCpuMode = DisableMultiCore;
          ret.ExplicitLocalIp = AutoIPAddress ? null : ExplicitIPAddress;

          return ret;
        }
        set {
          KernelConnectionSettings.KGDBoE k = value as KernelConnectionSettings.KGDBoE;
          if (null == k)
            return;

          // A null or empty device name selects automatic mode. ExplicitNetworkInterface keeps
          // whatever it held before.
          if (string.IsNullOrEmpty(k.DeviceName))
            AutoNetworkInterface = true;
          else
          {
            AutoNetworkInterface = false;
            ExplicitNetworkInterface = k.DeviceName;
          }

          // The local IP follows the same rule: null or empty means automatic, and the old
          // explicit text is kept.
          if (!string.IsNullOrEmpty(k.ExplicitLocalIp))
          {
            AutoIPAddress = false;
            ExplicitIPAddress = k.ExplicitLocalIp;
          }
          else
            AutoIPAddress = true;

          // The port and the single-CPU flag are copied with no range check.
          PortNumber = k.Port;
          DisableMultiCore = k.ForcedSingleCpuMode;
        }
      }

      public bool IsSupported(VisualGDB.LinuxKernel.Subsystems.KernelConnectionSettings settings)
      {
        return settings is KernelConnectionSettings.KGDBoE;
      }

      public bool AutoNetworkInterface {
        get { return _AutoNetworkInterface; }
        set { _AutoNetworkInterface = value; OnPropertyChanged("AutoNetworkInterface"); }
      }

      public string ExplicitNetworkInterface { 
        get { return _ExplicitNetworkInterface; }
        set { _ExplicitNetworkInterface = value; OnPropertyChanged("ExplicitNetworkInterface"); }
      }

      public bool AutoIPAddress {
        get { return _AutoIPAddress; }
        set { _AutoIPAddress = value; OnPropertyChanged("AutoIPAddress"); }
      }

      public string ExplicitIPAddress { 
        get { return _ExplicitIPAddress;}
        set { _ExplicitIPAddress = value; OnPropertyChanged("ExplicitIPAddress"); }
      }

      public bool DisableMultiCore { 
        get { return _DisableMultiCore;}
        set { _DisableMultiCore = value; OnPropertyChanged("DisableMultiCore"); }
      }

      public int PortNumber { 
        get { return _PortNumber;}
        set { _PortNumber = value; OnPropertyChanged("PortNumber"); }
      }

      /// <summary>
      /// Both backing fields start as null. Until they are set, the validation below rejects them
      /// whenever their Auto flag is off.
      /// </summary>
      string _ExplicitNetworkInterface, _ExplicitIPAddress;

      public string CheckInputsAndReturnErrorIfAny()
      {
        IPAddress ip;
        // The IP is checked only when it is not automatic, and null or malformed text fails
        // IPAddress.TryParse. The interface only has to be non-empty, and the port is never
        // checked.
        if (!AutoIPAddress && !IPAddress.TryParse(ExplicitIPAddress, out ip))
          return "Please enter a valid IP address";
        if (!AutoNetworkInterface && string.IsNullOrEmpty(ExplicitNetworkInterface))
          return "Please enter a valid network interface";
        return null;
      }

      #endregion
    }
  }


}
