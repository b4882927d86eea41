/*
 * Starts the app by calling Files.CreateDefaultPath and then showing SplashWindow. CloseReal stops
 * all tasks and install threads on the main window and shows a toast. It then shuts down one
 * second later, and ExitFlag guards the whole sequence.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using AppStore.Utils;
using AppStore.WinPage;

namespace AppStore
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 程序正在退出
        /// </summary>
        public bool ExitFlag = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Files.CreateDefaultPath();
            new SplashWindow().Show();
        }

        /// <summary>
        /// 真正退出：暂停所有下载后关闭程序
        /// </summary>
        public void CloseReal()
        {
            // A second call during the one-second wait returns here, so no second timer or
            // Shutdown is queued.
            if (ExitFlag)
            {
                return;
            }
            if (MainWindow is MainWindow main)
            {
                main.ShowToast("应用关闭中，请稍候...");
                main.DownloadCard.CloseAllTask();
                main.DownloadCard.AbortAllInstallThread();
            }
            ExitFlag = true;
            //提示显示一会再退出
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) => Shutdown();
            timer.Start();
        }
    }
}
