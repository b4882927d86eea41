/*
 * Shows an update prompt whose behaviour depends on UpdateInfo.isEnforced: when it is 1, the close
 * button is hidden and cancel exits the whole application; otherwise cancel just closes the
 * window. Confirm launches the file at FilePath with elevation and then exits or closes in the
 * same way. FilePath and UpdateInfo are expected to be assigned before the window is used.
 */
using AppStore.NetWork;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace AppStore.WinPage
{
    /// <summary>
    /// UpAutoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpAutoWindow : System.Windows.Window
    {
        public string FilePath = null;
        public UpdateInfo UpdateInfo = null;
        public UpAutoWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if(UpdateInfo != null && UpdateInfo.isEnforced == 1)
            {
                CloseBtn.Visibility = Visibility.Hidden;
                CancelBtn.Content = "退出";
            }
        }

        private void IconButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if(UpdateInfo.isEnforced == 1)
            {
                ((App)Application.Current).CloseReal();
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Guards against repeated clicks so the installer starts only once.
        /// </summary>
        bool HasClick = false;
        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            if (HasClick) return;
            HasClick = true;
            try
            {
                var startInfo = new ProcessStartInfo(FilePath) { };
                startInfo.Verb = "runas";
                // Failure to start, whether from refused elevation or a missing file, is ignored,
                // and the window still closes or exits below.
                Process.Start(startInfo);
            }
            catch
            { }
            if (UpdateInfo.isEnforced == 1)
            {
                ((App)Application.Current).CloseReal();
            }
            else
            {
                this.Close();
            }
        }
    }
}
