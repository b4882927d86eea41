/*
 * Offers an available update, downloads its installer and launches it. The caller fills UpdateInfo
 * before the window loads. Window_Loaded shows the update details and, for an enforced update,
 * turns closing into quitting the app. ConfirmBtn_Click either reuses an installer already on disk
 * or starts a FileDownTask on a worker thread. That task's callbacks, DownloadProgress and
 * DownloadComplete, queue their UI changes back through the dispatcher. After that, the progress
 * button toggles pause and resume, and CancelBtn pauses any running task before closing.
 */
using AppStore.Control;
using AppStore.NetWork;
using AppStore.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace AppStore.WinPage
{
    /// <summary>
    /// UpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Must be set by whoever creates the window before it loads; Window_Loaded and every
        /// button handler read it without checks.
        /// </summary>
        public UpdateInfo UpdateInfo;
        /// <summary>
        /// Null until the first download starts; the cancel and progress handlers share it, and
        /// resuming replaces it with a new task.
        /// </summary>
        FileDownTask DownTask;
        public UpdateWindow()
        {
            InitializeComponent();
            
        }

        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        #pragma warning disable CS8602
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
            VersionLabel.Text = "版本：V"+UpdateInfo.versionName;
            SizeLabel.Text = "大小：" + UpdateInfo.sizeStr;
            // Collapses blank-line pairs in the change log, e.g. "a\n\nb" becomes "a\nb";
            // replacements don't overlap, so three newlines in a row become two.
            ChangeLog.Text = UpdateInfo.changeLog.Replace("\n\n","\n");
            // An enforced update (isEnforced == 1) hides the close button and relabels cancel as
            // quit, because CancelBtn_Click then shuts the whole application down.
            if(UpdateInfo.isEnforced==1)
            {
                CloseBtn.Visibility = Visibility.Hidden;
                CancelBtn.Content = "退出";
            }
            SettingUtils.Setting settings = SettingUtils.TheSettings;
            AutoUpdate.IsChecked = (settings.AutoUpdate == 1);
        }

        private void AutoUpdate_Unchecked(object sender, RoutedEventArgs e)
        {

            SettingUtils.TheSettings.AutoUpdate = 0;
            // Writes the modified settings object back through TheSettings before the main window
            // is told to re-read the auto-update flag.
            SettingUtils.TheSettings = SettingUtils.TheSettings;
            ((MainWindow)Application.Current.MainWindow).UpdateTheAutoUpdate();
        }

        private void AutoUpdate_Checked(object sender, RoutedEventArgs e)
        {
            SettingUtils.TheSettings.AutoUpdate = 1;
            SettingUtils.TheSettings = SettingUtils.TheSettings;
            ((MainWindow)Application.Current.MainWindow).UpdateTheAutoUpdate();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            
            // A download started from this window is paused before the window or the app closes.
            if(DownTask != null)
            {
                DownTask.PauseDownload();
            }
            if (UpdateInfo.isEnforced == 1)
            {   
                ((App)Application.Current).CloseReal();
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Runs the finished installer. It is called from the download thread, or directly from the
        /// button handlers when the file already exists, so all of its work is queued onto the UI
        /// dispatcher.
        /// </summary>
        public void DownloadComplete(string tag,string filePath)
        {

           Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                ProgressBar.Value = 100;
                OkBtnLabel.Text = "安装中";
                ((MainWindow)Application.Current.MainWindow).SaveUpdateCache(filePath, true, UpdateInfo.versionName);
                Process p = new Process();
                p.StartInfo.FileName = filePath;
                // The runas verb requests elevation; if the launch throws (for example when the
                // prompt is refused), the exception is swallowed and the window still closes
                // below.
                p.StartInfo.Verb = "runas";
                try
                {
                    
                    p.Start();
                }
                catch { }
                
                if(UpdateInfo.isEnforced == 1)
                {
                    ((App)Application.Current).CloseReal();
                }
                else
                {
                    this.Close();
                }
            }));
            
        }

        /// <summary>
        /// Tick count of the last progress update pushed to the UI, used to limit updates to about
        /// one per second.
        /// </summary>
        long LastUpDateTicks = 0;
        public void DownloadProgress(string tag,long size,int precent,long peace)
        {
            // A percent of -100 reports an error, with size giving the kind: -98 means the task is
            // retrying and only shows a toast, -100 means it gave up, so the window closes; other
            // sizes do nothing.
            if (precent == -100)
            {
                
                if(System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        // Skips the toast when the main window no longer exists, such as during
                        // shutdown.
                        if (System.Windows.Application.Current.MainWindow == null) {
                            return;
                        }
                        if(size == -98)
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowToast("下载出错，正在重试");
                        }else if(size == -100)
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowToast("下载出错,请检查网络");
                            Close();
                        }
                        
                    }));
                } 
                
                return;
            }
            if (precent != 100)
            {
                // TicksPerSecond is 10,000,000, so a report arriving 0.4 s after the last update
                // is dropped, while a 100% report always passes so the bar finishes.
                if (System.DateTime.Now.Ticks - LastUpDateTicks < TimeSpan.TicksPerSecond)
                {
                    return;
                }
            }
            // Other negative values carry no usable progress and are dropped without moving the
            // throttle timestamp.
            if (size < 0 || precent < 0)
            {
                return;
            }
            LastUpDateTicks = System.DateTime.Now.Ticks;
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                ProgressBar.Value = precent;
                OkBtnLabel.Text = precent+"%";
            }));
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // The path is download dir + AppName resource + fixed text + version + .exe, so each
            // version has its own file and a finished earlier download is installed instead of
            // fetched again.
            string saveToPath = Files.FILE_DOWNLOAD_DIR_PATH+"/" + this.FindResource("AppName")?.ToString() + "升级程序" + UpdateInfo.versionName + ".exe";
            if (File.Exists(saveToPath))
            {
                DownloadComplete("up", saveToPath);
                return;
            }
            // A second click does nothing once a task exists.
            if(DownTask == null)
            {
                ProgressBar.Value = 0;
                OkBtnLabel.Text = "0%";
                // Swaps the confirm button for the progress button, which handles pause and resume
                // from here on.
                ProgressBtn.Visibility = Visibility.Visible;
                ConfirmBtn.Visibility = Visibility.Hidden;

                //在界面线程建好任务，取消和进度按钮马上就能用到
                DownTask = new FileDownTask("up",UpdateInfo.downloadUrl, saveToPath, this.DownloadComplete, this.DownloadProgress);
                // The download blocks, so it runs on its own thread and reports back only through
                // the two callbacks.
                Thread ts = new Thread(new ThreadStart(() =>
                {
                    DownTask.DownloadFile(true,true);
                }));
                ts.Start();
            }
            
        }

        private void ProgressBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string saveToPath = Files.FILE_DOWNLOAD_DIR_PATH + "/" + this.FindResource("AppName")?.ToString() + "升级程序"  + UpdateInfo.versionName + ".exe";
            if (File.Exists(saveToPath))
            {
                DownloadComplete("up", saveToPath);
                return;
            }
            // Toggles the download: a running task is paused; otherwise a fresh FileDownTask is
            // created for the same path and started, with GetAppRealSize called on the worker
            // thread first.
            if (DownTask.IsRun())
            {
                DownTask.PauseDownload();
                OkBtnLabel.Text = "继续";
            }
            else
            {
                DownTask = new FileDownTask("up", UpdateInfo.downloadUrl, saveToPath, this.DownloadComplete, this.DownloadProgress);
                Thread ts = new Thread(new ThreadStart(() =>
                {
                    FileDownTask.GetAppRealSize(UpdateInfo.downloadUrl);
                    DownTask.DownloadFile(true, true);
                }));
                ts.Start();
            }
        }
         
    }
}
