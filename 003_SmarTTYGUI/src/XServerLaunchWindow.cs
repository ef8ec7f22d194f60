/*
 * Obtains a TCP connection to a local X server on port 6000. It first tries a short silent
 * connect, and only if that fails does it show a modal launch window that lets the user start an X
 * server. That window starts its controller once, after its content first renders. It closes
 * itself, on the UI thread, when the controller signals completion. The caller then receives
 * whatever socket the controller reports as successful.
 */
using System;
using System.Windows;
using VisualTTY;

namespace SmarTTY.GUI
{
    public partial class XServerLaunchWindow : Window
    {
        private ResourceDictionary _ThemeDictionary;

        public XServerLaunchWindow(ControllerImpl controller)
        {
            InitializeComponent();
            // DataContext and Controller are the same object, so XAML bindings and the click
            // handlers act on one controller.
            this.DataContext = Controller = controller;
            controller.SignalCompletion += Controller_SignalCompletion;
        }

        private bool _Loaded;

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // OnContentRendered can run more than once, so the flag makes the controller start
            // only on the first render.
            if (!_Loaded)
            {
                _Loaded = true;
                Controller.Start();
            }
        }

        private void Controller_SignalCompletion()
        {
            // Completion may be signalled from a non-UI thread, so closing is marshalled to the
            // dispatcher, and any exception from Close is swallowed.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    this.Close();
                }
                catch { }
            }));
            
        }

        public ControllerImpl Controller { get; }

        public static System.Net.Sockets.TcpClient CreateX11ConnectionFromArbitraryThread(System.Windows.Threading.Dispatcher dispatcher, GlobalSettings settings, Window parent)
        {
            System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient();
            // perform a quick probe so that the user does not flash awfully when a connection could already be made
            IAsyncResult connectOperation = tcp.BeginConnect("localhost", 6000, null, null);
            // Waits up to 300 ms. If the connect completes in that time and EndConnect succeeds,
            // the socket is returned without showing any window.
            if (connectOperation.AsyncWaitHandle.WaitOne(300, false))
            {
                try
                {
                    tcp.EndConnect(connectOperation);
                    return tcp;
                }
                catch
                {
                    // A failed connect is dropped, so the controller gets no pending operation;
                    // after a timeout, the still-pending connect is passed on instead.
                    connectOperation = null;
                }
            }
            // show UI
            return (System.Net.Sockets.TcpClient)dispatcher.Invoke(new Func<System.Net.Sockets.TcpClient>(() =>
            {
                ControllerImpl controller = new ControllerImpl(tcp, connectOperation, settings);
                XServerLaunchWindow window = new XServerLaunchWindow(controller)
                {
                    Owner = parent
                };
                MainWindow.ApplyTheme(window, settings.Theme, ref window._ThemeDictionary);
                window.ShowDialog();
                return controller.SuccessfulSocket;
            }));
        }

        private void VCXSRV_Click(object sender, RoutedEventArgs e)
        {
            Controller.StartXServer(XServerType.VCXSRV);
        }

        private void XMING_Click(object sender, RoutedEventArgs e)
        {
            Controller.StartXServer(XServerType.XMing);
        }

        private void Manual_Click(object sender, RoutedEventArgs e)
        {
            Controller.StartXServer(XServerType.Custom);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
