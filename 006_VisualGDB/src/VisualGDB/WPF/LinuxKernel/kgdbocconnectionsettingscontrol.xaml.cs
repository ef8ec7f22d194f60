/*
 * Provides a WPF user control and its nested controller for editing kernel debug settings over a
 * serial port (KGDBoC). The controller keeps the form state in properties. Each property setter
 * raises PropertyChanged and SettingsChanged, and edits to the GDB timeout raise SettingsChanged.
 * The Settings getter builds a KGDB object, joining the target port and an optional speed into one
 * argument string and choosing a local endpoint from the Use flags. The setter spreads a KGDB
 * object back into the properties, using TryParseKGDBOCArguments to split that string. IsRemote is
 * only updated by SetDebugContext, and the Settings setter reads it when restoring a remote COM
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.LinuxKernel
{
  /// <summary>
  /// Interaction logic for KGDBoCConnectionSettingsControl.xaml
  /// </summary>
  public partial class KGDBoCConnectionSettingsControl : System.Windows.Controls.UserControl 
  {
    public KGDBoCConnectionSettingsControl()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Splits a 'kgdboc' argument string of the form "port,speed" into the port and the speed (0 if none)
    /// </summary>
    public static KeyValuePair<string, int> TryParseKGDBOCArguments(string args)
    {
      // A null argument is handled as an empty string, so the result is ("", 0).
      if (null == args)
        args = "";
      int index = args.IndexOf(',');
      // Without a comma the whole string is the port: "ttyS0" gives ("ttyS0", 0).
      if (-1 == index)
        return new KeyValuePair<string, int>(args, 0);

      int speed = 0;
      // The split is at the first comma, so "ttyS0,115200" gives ("ttyS0", 115200). If the text
      // after the comma is not an integer, as in "ttyS0,fast", the whole input comes back as the
      // port with speed 0.
      if (int.TryParse(args.Substring(index + 1), out speed))
        return new KeyValuePair<string, int>(args.Substring(0, index), speed);
      else
        return new KeyValuePair<string, int>(args, 0);
    }

    /// <summary>
    /// Backs the KGDBoC form. It converts between the bound properties and a
    /// KernelConnectionSettings.KGDB object, and it reports every edit through SettingsChanged.
    /// </summary>
    public class ControllerImpl : IKernelConnectionSettingsControl, INotifyPropertyChanged
    {
      public string Title { get { return "Debug a physical machine over a COM port (KGDBoC)"; } }
      public string ShortLabel { get { return "UART"; } }
      public KernelConnectionModeIcon Icon { get { return KernelConnectionModeIcon.UART; } }
      public GatedIntValue GDBTimeout { get; } = new GatedIntValue(0, 20) { IsChecked = true };

      public ControllerImpl()
      {
        // Edits to the timeout raise SettingsChanged only, without a PropertyChanged for this
        // controller.
        GDBTimeout.PropertyChanged += GDBTimeout_PropertyChanged;
      }

      void GDBTimeout_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
        SettingsChanged?.Invoke(this, EventArgs.Empty);
      }

      /// <summary>
      /// Every property setter below goes through here, so one edit notifies both the bindings and
      /// the owner of this controller.
      /// </summary>
      private void OnPropertyChanged(string name)
      {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        SettingsChanged?.Invoke(this, EventArgs.Empty);
      }

      public KernelConnectionSettings Settings
      {
        get
        {
          KernelConnectionSettings.KGDB ret = new KernelConnectionSettings.KGDB();

          string kgdbport = TargetPort;
          if (null == kgdbport)
            kgdbport = "";
          // Everything from " (COM" onward is cut off the port text, so "ttyS0 (COM1)" becomes
          // "ttyS0".
          int lparen = kgdbport.IndexOf(" (COM");
          if (-1 != lparen)
            kgdbport = kgdbport.Substring(0, lparen);
          // The speed text is appended unchecked, so "ttyS0" with speed "115200" gives
          // "ttyS0,115200".
          if (SpecifyConnectionSpeed)
            kgdbport += "," + ConnectionSpeed;

          ret.KgdbocArguments = kgdbport;
          // This is null when no Use flag is set.
          ret.LocalEndpoint = MakeLocalEndPoint();
          ret.ExplicitSwitchFromKDB = SwitchFromKDB;
          ret.RemoteTimeout = GDBTimeout.EffectiveValue;

          return ret;
        }
        set
        {
          KernelConnectionSettings.KGDB k = value as KernelConnectionSettings.KGDB;
          // Any other settings type is ignored, and the current properties stay as they are.
          if (null == k)
            return;
          GDBTimeout.EffectiveValue = k.RemoteTimeout;

          SwitchFromKDB = k.ExplicitSwitchFromKDB;

          KeyValuePair<string, int> kgdbport = TryParseKGDBOCArguments(k.KgdbocArguments);
          TargetPort = kgdbport.Key;
          // A parsed speed of 0 means none was given, so an explicit speed of 0 comes back
          // unchecked and empty.
          if (0 == kgdbport.Value)
          {
            ConnectionSpeed = "";
            SpecifyConnectionSpeed = false;
          }
          else
          {
            int speed = kgdbport.Value;
            ConnectionSpeed = speed.ToString();
            SpecifyConnectionSpeed = true;
          }

          // The endpoint types are tried in turn, and the first match returns. Only the matching
          // Use flag is set to true; the other flags keep their earlier values.
          KernelConnectionSettings.KGDB.Pipe pipe = k.LocalEndpoint as KernelConnectionSettings.KGDB.Pipe;
          if (null != pipe)
          {
            UseNamedPipe = true;
            WindowsPipe = pipe.PipeName;
            return;
          }

          KernelConnectionSettings.KGDB.ComPort com = k.LocalEndpoint as KernelConnectionSettings.KGDB.ComPort;
          if (null != com)
          {
            // A remote COM endpoint is restored as remote only while the current context is
            // remote. Otherwise its port is placed in LocalCOMPort.
            if (com.IsRemote && IsRemote)
            {
              UseRemoteCOMPort = true;
              RemoteCOMPort = com.COMPort;
            }
            else
            {
              UseLocalCOMPort = true;
              LocalCOMPort = com.COMPort;
            }
            return;
          }

          KernelConnectionSettings.KGDB.HostPort host = k.LocalEndpoint as KernelConnectionSettings.KGDB.HostPort;
          if (null != host)
          {
            UseTCPHost = true;
            TCPHost = host.Host;
            TCPPort = host.Port;
            return;
          }
        }
      }

      /// <summary>
      /// This function converts the current property values into a KGDB local endpoint
      /// </summary>
      private KernelConnectionSettings.KGDB.LocalEndpointBase MakeLocalEndPoint()
      {
        // The flags are tested in a fixed order: pipe, local COM, TCP host, remote COM. The first
        // flag that is set wins. Null means no connection method was chosen, and
        // CheckInputsAndReturnErrorIfAny reports that as an error.
        if (UseNamedPipe)
          return new KernelConnectionSettings.KGDB.Pipe { PipeName = WindowsPipe };
        else if (UseLocalCOMPort)
          return new KernelConnectionSettings.KGDB.ComPort { COMPort = LocalCOMPort, IsRemote = false };
        else if (UseTCPHost)
					return new KernelConnectionSettings.KGDB.HostPort { Host = TCPHost, Port = TCPPort };
        else if (UseRemoteCOMPort)
          return new KernelConnectionSettings.KGDB.ComPort { COMPort = RemoteCOMPort, IsRemote = true };
        else
          return null;
      }

      #region IKernelConnectionSettingsControl Members

      public void SetDebugContext(KernelDebugContext ctx)
      {
        // IsRemote follows whether the context's GDB host passes RemoteHostSettings.IsValid.
        IsRemote = RemoteHostSettings.IsValid(ctx.GDBHost);
      }

      public event EventHandler SettingsChanged;
      public event PropertyChangedEventHandler PropertyChanged;

      #endregion

      #region IKernelConnectionSettingsControl Members


      public bool IsSupported(KernelConnectionSettings settings)
      {
        return settings is KernelConnectionSettings.KGDB;
      }

      /// <summary>
      /// Returns the first error message, or null when the inputs pass. Only a non-empty port and a
      /// chosen endpoint are checked; the speed and the endpoint fields are not.
      /// </summary>
      public string CheckInputsAndReturnErrorIfAny()
      {
        if (string.IsNullOrEmpty(TargetPort))
          return "Please specify the KGDB COM port";

        if (null == MakeLocalEndPoint())
          return "Please specify how to connect to the KGDB session";

        return null;
      }

      private bool _IsRemote;
      public bool IsRemote { get { return _IsRemote; } set { _IsRemote = value; OnPropertyChanged("IsRemote"); } }

      private string _TargetPort;
      public string TargetPort { get { return _TargetPort; } set { _TargetPort = value; OnPropertyChanged("TargetPort"); } }

      private bool _SpecifyConnectionSpeed;
      public bool SpecifyConnectionSpeed { get { return _SpecifyConnectionSpeed; } set { _SpecifyConnectionSpeed = value; OnPropertyChanged("SpecifyConnectionSpeed"); } }

      private string _ConnectionSpeed;
      public string ConnectionSpeed { get { return _ConnectionSpeed; } set { _ConnectionSpeed = value; OnPropertyChanged("ConnectionSpeed"); } }

      private bool _UseNamedPipe;
      public bool UseNamedPipe { get { return _UseNamedPipe; } set { _UseNamedPipe = value; OnPropertyChanged("UseNamedPipe"); } }

      private string _WindowsPipe;
      public string WindowsPipe { get { return _WindowsPipe; } set { _WindowsPipe = value; OnPropertyChanged("WindowsPipe"); } }

      private bool _SwitchFromKDB;
      public bool SwitchFromKDB { get { return _SwitchFromKDB; } set { _SwitchFromKDB = value; OnPropertyChanged("SwitchFromKDB"); } }

      private bool _UseLocalCOMPort;
      public bool UseLocalCOMPort { get { return _UseLocalCOMPort; } set { _UseLocalCOMPort = value; OnPropertyChanged("UseLocalCOMPort"); } }

      private string _LocalCOMPort;
      public string LocalCOMPort { get { return _LocalCOMPort; } set { _LocalCOMPort = value; OnPropertyChanged("LocalCOMPort"); } }

      private bool _UseTCPHost;
      public bool UseTCPHost { get { return _UseTCPHost; } set { _UseTCPHost = value; OnPropertyChanged("UseTCPHost"); } }

      private string _TCPHost;
      public string TCPHost { get { return _TCPHost; } set { _TCPHost = value; OnPropertyChanged("TCPHost"); } }

      /// <summary>
      /// The port number is copied unchanged into the HostPort endpoint.
      /// </summary>
      private int _TCPPort;
      public int TCPPort { get { return _TCPPort; } set { _TCPPort = value; OnPropertyChanged("TCPPort"); } }

      private bool _UseRemoteCOMPort;
      public bool UseRemoteCOMPort { get { return _UseRemoteCOMPort; } set { _UseRemoteCOMPort = value; OnPropertyChanged("UseRemoteCOMPort"); } }

      private string _RemoteCOMPort;
      public string RemoteCOMPort { get { return _RemoteCOMPort; } set { _RemoteCOMPort = value; OnPropertyChanged("RemoteCOMPort"); } }


      #endregion
    }

  }
}
