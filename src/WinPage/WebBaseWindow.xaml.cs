/*
 * Base window that hosts a WebView2 browser, with subclasses supplying content by overriding
 * Window_Set. The constructor starts creating the browser environment asynchronously. When the
 * control reports initialization complete, settings are applied and only then is Window_Set
 * called, so overrides can rely on CoreWebView2 existing. Dragging the grid moves the window, and
 * Tab, Up and Down are swallowed.
 */
using AppStore.Utils;
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Input;

namespace AppStore.WinPage
{
    /// <summary>
    /// WebBaseWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WebBaseWindow : Window
    {
        public WebBaseWindow()
        {
            InitializeComponent();
            // Not awaited, so the constructor returns before the browser is ready.
            InitTheBrowsers();
        }


        /// <summary>
        /// 主浏览器初始化
        /// </summary>
        private async void InitTheBrowsers()
        {
            //自定义浏览器参数
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false)
            {
                AdditionalBrowserArguments = "--disable-features=RendererCodeIntegrity",
            };
            //自定义浏览器路径
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Files.PATH_WEB, options);
            await BookBrowser.EnsureCoreWebView2Async(env);
        }

        /// <summary>
        /// 主浏览器初始化完成
        /// </summary>
        private void BookBrowser_CoreWebView2InitializationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
        {
            //浏览器默认背景
            BookBrowser.DefaultBackgroundColor = System.Drawing.Color.White;
            //浏览器设置
            BookBrowser.CoreWebView2.Settings.IsZoomControlEnabled = false;//放大缩小
            // These settings need CoreWebView2, which exists only once this completion event
            // fires.
            BookBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;//底部状态栏
            // Dev tools and the default context menu are available only when NetWorks.IS_REAL is
            // false.
            BookBrowser.CoreWebView2.Settings.AreDevToolsEnabled = !NetWorks.IS_REAL; //开发者工具
            BookBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = !NetWorks.IS_REAL;//右键菜单
            //浏览器初始化完成后再设置网址
            Window_Set();
        }

        /// <summary>
        /// 网格鼠标左键按住（点击拖动）
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 主窗口配置
        /// </summary>
        protected virtual void Window_Set()
        {
        }

        /// <summary>
        /// 图标按钮的鼠标左键抬起（关闭窗口）
        /// </summary>
        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Tab/Shift+Tab/上下左右按钮取消强制聚焦按钮
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System, so SystemKey gives the real key; Tab, Up and
            // Down are marked handled so they do not move focus.
            var key = (e.Key == Key.System ? e.SystemKey : e.Key);
            switch (key)
            {
                case Key.Tab:
                case Key.Up:
                case Key.Down:
                    e.Handled = true;
                    break;
            }
        }
    }
}
