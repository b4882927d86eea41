/*
 * Asks the user to accept the user agreement and privacy policy, and can open each one in a
 * WebBookWindow. Accepting fetches the privacy version on a background thread and falls back to
 * FIRST_PRI_VERSION when the config is null or its value is empty. Back on the UI thread it saves
 * the version to Settings.PriVersion, opens a new SplashWindow and closes itself. Refusing shuts
 * the app down.
 */
using AppStore.NetWork;
using AppStore.Utils;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace AppStore.WinPage
{
    /// <summary>
    /// PemissionWindow.xaml 的交互逻辑（同意用户协议和隐私政策）
    /// </summary>
    public partial class PemissionWindow : Window
    {
        //服务器取不到时的隐私协议版本
        private static readonly string FIRST_PRI_VERSION = "1";

        public PemissionWindow()
        {
            InitializeComponent();
        }

        private void BookLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            new WebBookWindow { name = "用户协议", url = NetWorks.BookUrl }.Show();
        }

        private void PriLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            new WebBookWindow { name = "隐私政策", url = NetWorks.PriUrl }.Show();
        }

        /// <summary>
        /// 同意：保存协议版本，重新启动
        /// </summary>
        private void AgreeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabling first stops a second click from starting another fetch and opening a
            // second SplashWindow.
            AgreeBtn.IsEnabled = false;
            new Thread(() =>
            {
                ConfigNoRes config = UserNet.GetConfigPri();
                string version = string.IsNullOrEmpty(config?.configValue) ? FIRST_PRI_VERSION : config.configValue;
                // Settings and windows are touched only through the Dispatcher, since the fetch
                // runs off the UI thread.
                Dispatcher.BeginInvoke(new ThreadStart(delegate
                {
                    Properties.Settings.Default.PriVersion = version;
                    Properties.Settings.Default.Save();
                    new SplashWindow().Show();
                    Close();
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// 不同意：退出程序
        /// </summary>
        private void RefuseBtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
