/*
 * Runs the startup splash: once loaded it either opens the permission window and closes, or
 * creates three signalling events and starts three background threads. The first prepares the app
 * directory and network settings and then signals InitLock. The second waits on InitLock, checks
 * the WebView2 runtime, and either runs the installer flow or goes straight to building the main
 * window. The third gathers installed-app data and signals GetTheAppsLock. Showing the main window
 * waits on AnimationLock, which the loading GIF's completion handler sets, and a timeout thread
 * closes the splash ten seconds after the main window is shown.
 */
using AppStore.Utils;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using XamlAnimatedGif;

namespace AppStore.WinPage
{
    /// <summary>
    /// SplashWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SplashWindow : System.Windows.Window
    {
        public SplashWindow()
        {
            Console.WriteLine("SplashWindow  ======== 1");
            InitializeComponent();
            Console.WriteLine("SplashWindow  ======== 2");
        }

        /// <summary>
        /// When true, CheckWebAndNext takes the install path even if a runtime with a high enough
        /// version is found.
        /// </summary>
        public bool NeedInsWeb = false;

        #region AppStart
        private void AppStartReal()
        {
            Console.WriteLine("AppStartReal  ======== 1");
            Files.CreateAppDir();
            Console.WriteLine("AppStartReal  ======== 2");
            NetWorks.InitSet();
            Console.WriteLine("AppStartReal  ======== 3");
            // Set only after both setup calls return, so the runtime check in CheckWebAndNext
            // never runs before the directory and network setup is done.
            InitLock.Set();
        }
        #endregion
        /// <summary>
        /// Each event is created in Window_Loaded, starts unsignalled and links one producer to one
        /// waiter; InitLock and AnimationLock are disposed and nulled by the thread that waits on
        /// them.
        /// </summary>
        public static AutoResetEvent InitLock;
        public static AutoResetEvent AnimationLock;
        public static AutoResetEvent GetTheAppsLock;

        /// <summary>
        /// Picks the branch in the GIF handlers: true makes a finished pass release AnimationLock,
        /// false replays the GIF once and then sets this to true.
        /// </summary>
        private bool HasPlay = true;
        /// <summary>
        /// Stays null until StartMainPageFromMain runs, hence the null-conditional Activate after
        /// the fade-out.
        /// </summary>
        private MainWindow TheMainWindow = null;
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("S Window_Loaded  ======== 1");
            Application.Current.MainWindow = this;
            if (Left < 10)
            {
                Left = 0;
                Margin = new Thickness(0);
            }
            // Keeps the window off the screen's top edge and shrinks the page to fit; for example
            // Height 500 gives a page of 440, and a loading image 100 high gets a top margin of
            // 440/2 - 100 + 20 = 140.
            if (Top < 10)
            {
                Top = 10;
                SplashPage.Height = Height - 60;
                var loadingTop = SplashPage.Height / 2 - SplashLoading.Height + 20;
                SplashLoading.Margin = new Thickness(0, loadingTop, 0, 0);
            }

            Console.WriteLine("S Window_Loaded  ======== 2");
            // On first run the splash closes before any event or thread exists, so none of the
            // startup work below runs from this window.
            if (StartPemissionWindowIf())
            {
                Close();
                return;
            }

            Console.WriteLine("S Window_Loaded  ======== 3");
            Console.WriteLine("S Window_Loaded  ======== 4");
            // The events must exist before the threads start, because GetTheAppsReal and the GIF
            // handler use them without a null check.
            InitLock = new AutoResetEvent(false);
            AnimationLock = new AutoResetEvent(false);
            GetTheAppsLock = new AutoResetEvent(false);
 
            new Thread(delegate ()
            {
                AppStartReal();
            }) { IsBackground = true }.Start();

            new Thread(delegate ()
            {
                CheckWebAndNext();
            }) { IsBackground = true }.Start();

            new Thread(delegate ()
            {
                GetTheAppsReal();
            }) { IsBackground = true }.Start();

            Console.WriteLine("S Window_Loaded  ======== 5");
            Console.WriteLine("S Window_Loaded  ======== 6");
        }

        private void ReTheAnimation()
        {
            // The GIF behaviour's attached properties are set on the UI thread. Repetition is
            // first limited to one pass, then, if an animator exists, replaced by a zero-length
            // repeat duration, ignoring any exception from that second call.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                Console.WriteLine("S ReTheAnimation  ======== 1");
                var animator = AnimationBehavior.GetAnimator(SplashLoading);
                AnimationBehavior.SetRepeatBehavior(SplashLoading, new RepeatBehavior(1));
                if (animator != null)
                {
                    try
                    {
                        AnimationBehavior.SetRepeatBehavior(SplashLoading, new RepeatBehavior(new TimeSpan()));
                    }
                    catch { }
                }
                Console.WriteLine("S ReTheAnimation  ======== 2");
            }));
        }

        #region StartPemissionWindow
        private bool StartPemissionWindowIf()
        {
            // An empty stored PriVersion counts as a first run; returning true tells Window_Loaded
            // to close the splash instead of starting up.
            var version = AppStore.Properties.Settings.Default.PriVersion;
            if (String.IsNullOrEmpty(version))
            {
                PemissionWindow window = new PemissionWindow();
                window.Show();
                return true;
            }
            return false;
        }
        #endregion

        #region 转场动画结束就关闭自己
        public void CloseWithAlpha()
        {
            Console.WriteLine("CloseWithAlpha  ======== 1");
            // The taskbar entry goes at once. Only SplashPage fades, from opacity 1 to 0 over one
            // second, and the completion handler then closes the window.
            ShowInTaskbar = false;
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                DoubleAnimation a = new DoubleAnimation();
                a.From = 1;
                a.To = 0;
                a.Duration = new Duration(TimeSpan.FromSeconds(1));
                a.Completed += new EventHandler(AnimationCompleted);
                Console.WriteLine("CloseWithAlpha  ======== 2");
                SplashPage.BeginAnimation(OpacityProperty, a);
            }));
        }

        public void AnimationCompleted(object sender, EventArgs e)
        {
            Console.WriteLine("CloseWithAlpha  ======== 3");
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                Console.WriteLine("CloseWithAlpha  ======== 4");
                // Closing first and then activating the main window leaves it in front once the
                // splash is gone.
                Close();
                TheMainWindow?.Activate();
            }));
        }
        #endregion



        //  启动edge强制安装线程
        private void StartCheckWebThread()
        {
            new Thread(delegate ()
            {
                Thread.Sleep(100);
                // Runs the installer from the application folder with elevation and waits for it
                // to exit. If elevation is refused or the file is missing, the download page opens
                // instead. The loop then polls every three seconds with no limit, so the main
                // window opens (with setUp true) only after a usable runtime is detected.
                var startPsi = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "MicrosoftEdgeWebview2Setup.exe") { };
                startPsi.Verb = "runas";
                try
                {
                    Process.Start(startPsi).WaitForExit();
                }
                catch
                {
                    //拒绝提权或没有安装程序时打开下载页面，装好后继续
                    DownloadWebView();
                }
                while (!CheckWebView())
                {
                    Thread.Sleep(3000);
                }
                StartMainPageFromThread(true);
            })
            { Name = "DownloadWebView", IsBackground = true }.Start();
        }
        
        // 检测web2是否已经安装，如果是就启动，不是就下载并安装
        private void CheckWebAndNext()
        {
            Console.WriteLine("S CheckWebAndNext  ======== 1");
            if (InitLock != null)
            {
                // Blocks until AppStartReal signals; the event is single-use, so it is disposed
                // and nulled once passed.
                InitLock.WaitOne();
                InitLock.Dispose();
                InitLock = null;
            }

            Console.WriteLine("S CheckWebAndNext  ======== 2");

            // The message box and the installer thread are started on the UI thread, and the
            // installer thread starts only after the user dismisses the box.
            if (!CheckWebView() || NeedInsWeb)
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    MessageBox.Show("检测到您的电脑缺少程序运行必需组件或组件版本低，请按提示安装组件");
                    StartCheckWebThread();
                }));
            }
            else
            {
                Console.WriteLine("S CheckWebAndNext  ======== 3");
                StartMainPageFromThread(false);
            }
            Console.WriteLine("S CheckWebAndNext  ======== 4");
        }

        private void GetTheAppsReal()
        {
            // Each step has its own try so that one failure does not skip the rest, and
            // GetTheAppsLock is set whatever happens, so no waiter is left blocked.
            try
            {
                AppInsUtils.GetNameMapping(true);
            }
            catch { }
            try
            {
                AppInsUtils.RefreshTheStartMenuList();
            }
            catch { }
            try
            {
                AppInsUtils.GetTheAppHasData(true);
            }
            catch { }
            GetTheAppsLock.Set();
        }

        #region DownloadAndInstallWebView

        // WebView2运行时检查
        private static bool CheckWebView()
        {
            string WebViewVer = null;
            Console.WriteLine("S CheckWebView  ======== 1");
            // 尝试检测是否存在WebView2运行环境
            try
            {
                WebViewVer = CoreWebView2Environment.GetAvailableBrowserVersionString();
                Files.Savelogs("BrowserVersionString===>" + WebViewVer);
                Console.WriteLine("S CheckWebView  ======== 2");
                if (string.IsNullOrWhiteSpace(WebViewVer))
                {
                    return false;
                }
                // Only the major version counts: "120.0.1" gives 120 and passes, "99.0.1" fails,
                // and a non-numeric major throws FormatException, which the catch turns into
                // false.
                var version = WebViewVer.Split('.');
                if (version.Length > 0)
                {
                    var Ver = int.Parse(version[0]);
                    return Ver >= 100;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        // 跳转微软Webview2下载页面
        private static void DownloadWebView()
        {
            try
            {
                // Opens the runtime download page with the default shell handler; any failure is
                // ignored.
                Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            }
            catch
            {
            }
        }

        // 安装WebView2运行时
        private static void InstallWebView()
        {
            // Starts the installer from the "check" subfolder without shell execute and does not
            // wait for it; start failures are ignored.
            string dir = AppDomain.CurrentDomain.BaseDirectory + "check";
            using (var myp = new Process())
            {
                myp.StartInfo.UseShellExecute = false;
                myp.StartInfo.FileName = dir + "\\MicrosoftEdgeWebview2Setup.exe";
                try
                {
                    myp.Start();
                }
                catch
                {
                }
            }
        }
        #endregion
        #region StartMainPage
        private void StartMainPageFromMain(bool setUp)
        {
            Console.WriteLine("S StartMainPageFromMain  ======== 1");
            // This must run on the UI thread because it builds a window; setUp is true only when
            // the install flow ran.
            TheMainWindow = new MainWindow();
            TheMainWindow.HasUpdateWeb = setUp;
            Console.WriteLine("S StartMainPageFromMain  ======== 2");
            TheMainWindow.SplashWindow = this;
            // Waits off the UI thread for the GIF to finish a pass (AnimationLock), then shows the
            // main window on the UI thread and starts the timeout.
            Thread fThread = new Thread(delegate ()
            {
                Console.WriteLine("S StartMainPageFromMain  ======== 3");
                if (AnimationLock != null)
                {
                    AnimationLock.WaitOne();
                    AnimationLock.Dispose();
                    AnimationLock = null;
                }
                Console.WriteLine("S StartMainPageFromMain  ======== 4");
                Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    TheMainWindow.Show();
                    ShowInTaskbar = false;
                    Console.WriteLine("S StartMainPageFromMain  ======== 5");
                    StartTimeOutCheck();
                    Console.WriteLine("S StartMainPageFromMain  ======== 6");
                }));
            })
            { IsBackground = true };

            fThread.Start();
        }

        //检测超时强制显示
        private void StartTimeOutCheck()
        {
            // After four seconds the splash drops Topmost so the main window can come in front of
            // it; six seconds later it is closed whether or not the fade-out ran.
            Thread fThread = new Thread(delegate ()
            {
                Console.WriteLine("S StartTimeOutCheck  ======== 1");
                Thread.Sleep(4000);
                Console.WriteLine("S StartTimeOutCheck  ======== 2");
                Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    Topmost = false;
                }));
                Thread.Sleep(6000);
                Console.WriteLine("S StartTimeOutCheck  ======== 3");
                Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    Close();
                }));
            })
            { IsBackground = true };

            fThread.Start();
        }

        private void StartMainPageFromThread(bool setUp)
        {
            Console.WriteLine("S StartMainPageFromThread  ======== 1");
            // Lets worker threads start the main window by moving the call onto the UI thread.
            Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                Console.WriteLine("S StartMainPageFromThread  ======== 5");
                StartMainPageFromMain(setUp);
                Console.WriteLine("S StartMainPageFromThread  ======== 6");
            }));
        }
        #endregion

        private void SplashPage_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void SplashLoading_AnimationStarted(DependencyObject d, AnimationStartedEventArgs e)
        {
            if (HasPlay)
            {
                Console.WriteLine("S SplashLoading_AnimationStarted  ======== 1");
            }
            else
            {
                Console.WriteLine("S SplashLoading_AnimationStarted  ======== 2");
            }
        }

        private void SplashLoading_AnimationCompleted(DependencyObject d, AnimationCompletedEventArgs e)
        {
            if (HasPlay)
            {
                // A finished pass releases the thread in StartMainPageFromMain that is waiting to
                // show the main window.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    Console.WriteLine("S SplashLoading_AnimationCompleted  ======== 1");
                    AnimationLock.Set();
                }));
            }
            else
            {
                Console.WriteLine("S SplashLoading_AnimationCompleted  ======== 2");
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    // The GIF is replayed for one pass and HasPlay is set, so the next completion
                    // takes the branch that releases AnimationLock.
                    var animator = AnimationBehavior.GetAnimator(SplashLoading);
                    AnimationBehavior.SetRepeatBehavior(SplashLoading, new RepeatBehavior(1));
                    if (animator != null)
                    {
                        SplashLoading.Visibility = Visibility.Visible;
                        animator.Play();
                        HasPlay = true;
                    }
                }));
            }
        }
    }
}
