/*
 * Hosts the store's web page in a WebView2 control, the tab pages, the menu and about page, login
 * state, client self-update and the tray icon. The web page and the native download card talk
 * through JSON web messages: button clicks arrive as JSAppData and start downloads on background
 * threads, and download progress is posted back through the dispatcher. Background threads handle
 * login, update checks and waiting for the installed-apps preload, and each hands its result to
 * the UI thread with Dispatcher.BeginInvoke. The splash window stays up until the first navigation
 * completes or browser setup fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AppStore.NetWork;
using AppStore.Utils;
using AppStore.WinPage;
using Microsoft.Web.WebView2.Core;

namespace AppStore
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        //启动时是否安装过 WebView2
        public bool HasUpdateWeb = false;
        //启动页，商店首页加载完后关闭
        public SplashWindow SplashWindow;

        /// <summary>
        /// Built once from PubDef, so both the home and detail pages share the same base address
        /// and web path.
        /// </summary>
        private static readonly string HomeUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.HomePath;
        private static readonly string DetailUrl = PubDef.BaseRealUrl + "/as/web/h5/" + PubDef.DetailPath;

        //详情页加载完后要告诉网页的应用状态
        private JSAppData PendingInfo;
        //托盘图标
        private System.Windows.Forms.NotifyIcon TrayIcon;
        //静默下载的升级任务
        private FileDownTask UpdateTask;
        private bool MineHasShow = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Registers this window as the application main window before other setup runs.
            Application.Current.MainWindow = this;
            Files.Log("MainWindow HasUpdateWeb=====>" + HasUpdateWeb);
            InitTheBrowser();
            InitTheTray();
            PageMine.SetMainWindow(this);
            // The count callback relabels the download tab, for example 3 gives "下载(3)" and 0
            // gives plain "下载".
            DownloadCard.InitTheCard(count =>
            {
                DownloadTab.Content = count > 0 ? "下载(" + count + ")" : "下载";
            });
            // Every state change reported by the download card is forwarded to the web page
            // through PostTheAppState.
            DownloadCard.AddTheCallBack(PostTheAppState);
            StoreTab.IsChecked = true;
            AutoLogin();
            // false keeps the start-up check silent, so no "already latest" toast appears when
            // there is no new version.
            CheckUpdate(false);
        }

        #region 商店网页
        /// <summary>
        /// async void, so failures are caught here rather than by the caller; the environment keeps
        /// its browser data under Files.PATH_WEB.
        /// </summary>
        private async void InitTheBrowser()
        {
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false)
            {
                AdditionalBrowserArguments = "--disable-features=RendererCodeIntegrity",
            };
            try
            {
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Files.PATH_WEB, options);
                await StoreBrowser.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                Files.Log("商店网页初始化失败=====>" + ex.Message);
                // Closing the splash on failure keeps it from waiting for a navigation that will
                // never happen.
                SplashWindow?.CloseWithAlpha();
                SplashWindow = null;
            }
        }

        private void StoreBrowser_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Same splash cleanup as the failure path of InitTheBrowser, since this event also
            // reports failed initialization.
            if (!e.IsSuccess)
            {
                Files.Log("商店网页初始化失败=====>" + e.InitializationException?.Message);
                SplashWindow?.CloseWithAlpha();
                SplashWindow = null;
                return;
            }
            StoreBrowser.CoreWebView2.Settings.IsZoomControlEnabled = false;
            StoreBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Developer tools and the default context menu are only available when
            // NetWorks.IS_REAL is false.
            StoreBrowser.CoreWebView2.Settings.AreDevToolsEnabled = !NetWorks.IS_REAL;
            StoreBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = !NetWorks.IS_REAL;
            // Setting Source only after the settings above means the home page is never shown with
            // the default browser settings.
            StoreBrowser.Source = new Uri(HomeUrl, UriKind.Absolute);
        }

        private void StoreBrowser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs on every navigation, success or not, but the splash is closed only once because
            // the field is cleared.
            if (SplashWindow != null)
            {
                SplashWindow.CloseWithAlpha();
                SplashWindow = null;
            }
            // PendingInfo is set by GoInfoPage before it navigates, so the app state is posted
            // only once the detail page has loaded and can receive it, and it is cleared so later
            // navigations do not send it again.
            if (PendingInfo != null)
            {
                StoreBrowser.CoreWebView2.PostWebMessageAsJson(NetWorks.ObjectToJson(PendingInfo));
                PendingInfo = null;
            }
        }

        //网页下载按钮：{appId, name}
        private void StoreBrowser_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages that fail to parse or have no name are dropped.
            var data = (JSAppData)NetWorks.JsonToObject(e.WebMessageAsJson, new JSAppData());
            if (data == null || string.IsNullOrEmpty(data.name))
            {
                return;
            }
            // DealWebBtnClick runs on a background thread so the UI thread stays free while the
            // download starts.
            new Thread(() =>
            {
                DownloadCard.DealWebBtnClick(data.appId, data.name);
            })
            { IsBackground = true }.Start();
        }

        //下载状态告诉网页
        private void PostTheAppState(string name, int state, int precent, bool canceled)
        {
            // May be called from download threads, so the post is moved onto the UI thread. The
            // canceled argument is not part of the message.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                // CoreWebView2 is null until initialization finishes; with the null-conditional
                // call, states reported before then are dropped without an error.
                StoreBrowser.CoreWebView2?.PostWebMessageAsJson(NetWorks.ObjectToJson(new JSAppData
                {
                    name = name,
                    state = state,
                    precent = precent
                }));
            }));
        }

        /// <summary>
        /// 打开应用详情页
        /// </summary>
        public void GoInfoPage(JSAppData data)
        {
            // Can be called from any thread. The state is stored first and the store tab is
            // selected so the browser is visible when the detail page loads.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                PendingInfo = data;
                StoreTab.IsChecked = true;
                // For example appId 42 navigates to DetailUrl + "?appId=42".
                StoreBrowser.Source = new Uri(DetailUrl + "?appId=" + data.appId, UriKind.Absolute);
            }));
        }
        #endregion

        #region 页面切换
        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Any tab switch closes the menu popup and the about page.
            PageClick(false);
            AboutPage.Visibility = Visibility.Collapsed;
            //网页是原生子窗口，会盖住同一格里的其它页面
            StoreBrowser.Visibility = sender == StoreTab ? Visibility.Visible : Visibility.Collapsed;
            PageMine.Visibility = sender == MineTab ? Visibility.Visible : Visibility.Collapsed;
            PageSet.Visibility = sender == SetTab ? Visibility.Visible : Visibility.Collapsed;
            DownloadCard.Visibility = sender == DownloadTab ? Visibility.Visible : Visibility.Collapsed;
            // Reset here; ShowTheMinePage shows it again for the mine tab, and MineLoadingEnd
            // hides it.
            MineLoading.Visibility = Visibility.Collapsed;
            if (sender == MineTab)
            {
                ShowTheMinePage();
            }
            else if (sender == SetTab)
            {
                PageSet.ScrollTop();
            }
        }

        private void ShowTheMinePage()
        {
            MineLoading.Visibility = Visibility.Visible;
            // Only the first showing of the mine page waits for the installed-apps preload.
            bool firstShow = !MineHasShow;
            MineHasShow = true;
            new Thread(() =>
            {
                //第一次显示时等启动页预加载完已安装应用
                var appsLock = SplashWindow.GetTheAppsLock;
                if (firstShow && appsLock != null)
                {
                    // Waits at most 10 seconds for the preload, then sets the handle again so it
                    // stays signalled for any other code waiting on it, even after a timeout.
                    appsLock.WaitOne(10000);
                    appsLock.Set();
                }
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    // Refills the mine page on the UI thread once the wait is over.
                    PageMine.SetTheMinePage(true);
                }));
            })
            { IsBackground = true }.Start();
        }

        public void MineLoadingEnd()
        {
            MineLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 错误页重新加载
        /// </summary>
        public void ReloadByErrPage(bool reloadStore)
        {
            // The store page is reloaded only when asked, but the mine page is always refreshed.
            if (reloadStore)
            {
                StoreBrowser.Reload();
            }
            ShowTheMinePage();
        }

        /// <summary>
        /// 点击页面时设置菜单是否打开
        /// </summary>
        public void PageClick(bool showMenu)
        {
            MenuPopup.IsOpen = showMenu;
        }

        public void UpdateTheAutoUpdate()
        {
            PageSet.UpdateTheAutoUpdate();
        }
        #endregion

        #region 菜单
        private void MenuBtn_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Toggles the popup: a click while it is open closes it.
            PageClick(!MenuPopup.IsOpen);
        }

        private void QsBtn_Click(object sender, RoutedEventArgs e)
        {
            PageClick(false);
            // This window is owned by the main window; the FAQ and contact windows below are shown
            // without an owner.
            new QsWindow { Owner = this }.Show();
        }

        private void FaqBtn_Click(object sender, RoutedEventArgs e)
        {
            PageClick(false);
            new WebFAQWindow().Show();
        }

        private void ConBtn_Click(object sender, RoutedEventArgs e)
        {
            PageClick(false);
            new WebConWindow().Show();
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            PageClick(false);
            ShowAboutPage();
        }

        public void ShowAboutPage()
        {
            AboutVersion.Text = "版本：V" + ResUtils.GetVersion();
            // The browser is a native child window that would cover the about page, so it is
            // hidden while the about page shows.
            StoreBrowser.Visibility = Visibility.Collapsed;
            AboutPage.Visibility = Visibility.Visible;
        }

        private void BookLink_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            new WebBookWindow { name = "用户协议", url = NetWorks.BookUrl }.Show();
        }

        private void PriLink_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            new WebBookWindow { name = "隐私政策", url = NetWorks.PriUrl }.Show();
        }

        private void CheckUpBtn_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdate(true);
        }

        private void AboutCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            AboutPage.Visibility = Visibility.Collapsed;
            // The browser comes back only if the store tab is still the checked tab.
            StoreBrowser.Visibility = StoreTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region 用户
        //保存了自动登录时静默登录
        private void AutoLogin()
        {
            LogginInfo info = UserUtils.LogginInfoSet.info;
            // Signs in silently only when LoginSet is 2 and a password is saved.
            if (info == null || info.LoginSet != 2 || string.IsNullOrEmpty(info.password))
            {
                return;
            }
            new Thread(() =>
            {
                // Runs off the UI thread; if login fails the user stays signed out and no message
                // is shown.
                UserInfo user = UserNet.LoginByPassword(info.mobile, info.password, false);
                if (user == null)
                {
                    return;
                }
                UserUtils.UserInfo = user;
                // UserInfo is stored first, so UpdateUserInfo reads the new user when it runs on
                // the UI thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(UpdateUserInfo));
            })
            { IsBackground = true }.Start();
        }

        public void UpdateUserInfo()
        {
            UserInfo user = UserUtils.UserInfo;
            if (user == null)
            {
                UserName.Text = "登录/注册";
                UserHead.Source = null;
                return;
            }
            // Falls back to the mobile number when there is no nickname.
            UserName.Text = string.IsNullOrEmpty(user.nickName) ? user.mobile : user.nickName;
            try
            {
                // A head image string that is not a valid absolute URI throws here and leaves the
                // head image empty.
                UserHead.Source = string.IsNullOrEmpty(user.headImg) ? null : new BitmapImage(new Uri(user.headImg, UriKind.Absolute));
            }
            catch
            {
                UserHead.Source = null;
            }
        }

        private void UserZone_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (UserUtils.UserInfo == null)
            {
                new LoginWindow { Owner = this }.Show();
            }
            else
            {
                new UserInfoWindow { Owner = this }.Show();
            }
        }

        public void ResetPasswordSuc()
        {
            ShowToast("密码已重置，请重新登录");
            new LoginWindow { Owner = this }.Show();
        }
        #endregion

        public void ShowToast(string text)
        {
            // Owner is set before Show so CenterOwner can place the toast over this window.
            var toast = new ToastWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            toast.Show();
            toast.ShowToast(text);
        }

        #region 客户端升级
        public void CheckUpdate(bool showToast)
        {
            // showToast is true only for the manual check from the about page, and it is passed on
            // to both the server call and DealTheUpdate.
            new Thread(() =>
            {
                UpdateInfo info = Apps.CheckUpgrade(UserUtils.UserInfo?.mobile, ResUtils.GetVersion(), showToast);
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    DealTheUpdate(info, showToast);
                }));
            })
            { Name = "CheckUpdate", IsBackground = true }.Start();
        }

        private void DealTheUpdate(UpdateInfo info, bool showToast)
        {
            // No info or an empty versionName means there is no newer version.
            if (info == null || string.IsNullOrEmpty(info.versionName))
            {
                if (showToast)
                {
                    ShowToast("当前已是最新版本");
                }
                return;
            }
            // Marks the settings page as having an update, whichever install path is taken below.
            PageSet.SetTheUpFlag(true);
            string cachePath = ResUtils.GetTheAppValue("UpdatePath");
            // If this version's installer was already downloaded and the file still exists, it is
            // offered again without downloading.
            if (info.versionName.Equals(ResUtils.GetTheAppValue("UpdateVersion")) && File.Exists(cachePath))
            {
                new UpAutoWindow { FilePath = cachePath, UpdateInfo = info, Owner = this }.Show();
            }
            else if (SettingUtils.TheSettings.AutoUpdate == 1)
            {
                // A download already running for an update is not started twice.
                if (UpdateTask != null && UpdateTask.IsRun())
                {
                    return;
                }
                // For example version 2.1.0 saves as the download folder + "/" + AppName +
                // "升级程序2.1.0.exe".
                string path = Files.FILE_DOWNLOAD_DIR_PATH + "/" + FindResource("AppName") + "升级程序" + info.versionName + ".exe";
                UpdateTask = new FileDownTask("up", info.downloadUrl, path, (tag, filePath) =>
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                    {
                        // The finished file is recorded first, so the next check can offer it
                        // again if the user does not install now.
                        SaveUpdateCache(filePath, true, info.versionName);
                        new UpAutoWindow { FilePath = filePath, UpdateInfo = info, Owner = this }.Show();
                    }));
                }, (tag, size, precent, peace) =>
                {
                    // The progress callback reports a size of -100 when the download fails; the
                    // failure is only logged.
                    if (size == -100)
                    {
                        Files.Log("升级程序下载失败=====>" + info.versionName);
                    }
                });
                UpdateTask.DownloadFile(true, true);
            }
            else
            {
                // With auto-update off, the user is shown the update window instead.
                new UpdateWindow { UpdateInfo = info, Owner = this }.Show();
            }
        }

        /// <summary>
        /// 记下已下载的升级程序
        /// </summary>
        public void SaveUpdateCache(string path, bool downloaded, string version)
        {
            // When downloaded is false the stored path is empty, so File.Exists fails in
            // DealTheUpdate and the installer is downloaded again; the version is stored either
            // way.
            ResUtils.SaveTheAppValue("UpdatePath", downloaded ? path : "");
            ResUtils.SaveTheAppValue("UpdateVersion", version);
        }
        #endregion

        #region 关闭
        private void InitTheTray()
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            // The tray menu's exit goes through App.CloseReal, the same path as closing with
            // ClosePath set to a value other than 0.
            menu.Items.Add("退出", null, (s, e) => ((App)Application.Current).CloseReal());
            TrayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = (string)FindResource("AppName"),
                ContextMenuStrip = menu,
                Visible = false
            };
            TrayIcon.MouseClick += (s, e) =>
            {
                // A left click restores the window and hides the icon again; a right click opens
                // the context menu.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                    TrayIcon.Visible = false;
                }
            };
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Once the app has set ExitFlag, the close is allowed to go ahead.
            if (((App)Application.Current).ExitFlag)
            {
                return;
            }
            // Any other close is cancelled: ClosePath 0 hides the window to the tray, and any
            // other value hands the exit to App.CloseReal.
            e.Cancel = true;
            if (SettingUtils.TheSettings.ClosePath == 0)
            {
                Hide();
                TrayIcon.Visible = true;
            }
            else
            {
                ((App)Application.Current).CloseReal();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Disposing the NotifyIcon removes it from the notification area.
            TrayIcon?.Dispose();
        }
        #endregion
    }
}
