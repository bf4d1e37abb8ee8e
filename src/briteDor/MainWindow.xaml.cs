/*
 * Runs the main window as a tray application. It binds a view model, runs that model's load
 * command once the window loads, and starts minimized and off the taskbar. A notify icon with Show
 * and Exit items is then the way back to it. Minimizing hides the window again. Closing asks for
 * confirmation, and a completed close disposes the icon and ends the process.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using briteDor.Properties;
using System.Windows.Forms;
using System.Drawing;
namespace briteDor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Tray icon that reaches the window while it is hidden; it is hidden and disposed on both
        /// close and exit paths.
        /// </summary>
        private NotifyIcon notifyIcon;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
            // The cast relies on DataContext still being the MainWindowViewModel set above; the
            // command receives a null parameter.
            Loaded += (s, e) => ((MainWindowViewModel)DataContext).OnLoad.Execute(null);
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
            notifyIcon = new NotifyIcon()
            {
                Icon = Properties.Resources.RT2,
                Visible = true,
                Text = "JetEfem RT"
            };
            ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
            contextMenuStrip.Items.Add("Show", null, (s, e) => ShowWindow());
            contextMenuStrip.Items.Add("Exit", null, (s, e) => ExitApplication());
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            StateChanged += OnStateChanged;
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel is the default button, so dismissing defaults to staying open; only OK lets
            // the close continue.
            MessageBoxResult result = System.Windows.MessageBox.Show("Are you sure quit the system ?", "JetEfem", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.Cancel);
            Console.WriteLine(result);
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }



        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Hides and disposes the icon before shutting down with exit code 0, then forces the
            // process to exit.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown(0);
            Environment.Exit(0);
        }

        private void ShowWindow()
        {
            Show();
            WindowState = WindowState.Normal;
        }

        /// <summary>
        /// The tray Exit item releases the icon and requests an application shutdown, without
        /// forcing a process exit.
        /// </summary>
        private void ExitApplication()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            // Minimizing sends the window to the tray, unless the mouse is captured at that
            // moment.
            if (WindowState == WindowState.Minimized && !this.IsMouseCaptured)
            {
                Hide();
            }
        }
    }
}
