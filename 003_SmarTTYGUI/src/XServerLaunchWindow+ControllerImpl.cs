/*
 * Connects the shared X server launch controller to GlobalSettings. The starting X server choice,
 * custom server path and mode are read from the settings. When the base controller asks to save,
 * the chosen server type and path are written back and saved to storage at once.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using VisualTTY;

namespace SmarTTY.GUI
{
    public partial class XServerLaunchWindow
    {
        public class ControllerImpl : XServerLaunchController
        {
            private GlobalSettings _Settings;

            public ControllerImpl(TcpClient initialClient, IAsyncResult pendingConnection, GlobalSettings settings)
                : base(initialClient, pendingConnection)
            {
                _Settings = settings;
            }

            protected override XServerType InitialXServer => _Settings.XServer;
            protected override string InitialCustomXServer => _Settings.CustomXServerPath;
            protected override string XServerMode => _Settings.XMingMode;

            /// <summary>
            /// Only the server type and path are written; the mode setting is left as it was.
            /// </summary>
            protected override void DoSaveSettings(XServerType xServer, string customXServerPath)
            {
                _Settings.XServer = xServer;
                _Settings.CustomXServerPath = customXServerPath;
                _Settings.Save();
            }
        }
    }
}
