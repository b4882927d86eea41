/*
 * Confirmation dialog for uninstalling the app in appInfo, which must be set before it loads; the
 * caller reads the choice from DialogResult.
 */
using System.Windows;
using System.Windows.Input;

namespace AppStore.WinPage
{
    /// <summary>
    /// UninstallWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UninstallWindow : Window
    {
        public NetWork.AppInfo appInfo; //卸载的应用

        public UninstallWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 图标按钮的鼠标左键抬起（关闭窗口）
        /// </summary>
        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Closes without setting DialogResult, which ShowDialog reports as false, the same as
            // cancel.
            Close();
        }
        /// <summary>
        /// 取消按钮
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 确定按钮
        /// </summary>
        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 窗口初始化
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //获取应用信息
            AppIcon.Source = Utils.AppInsUtils.GetIcon(appInfo.appName);
            AppName.Text = appInfo.appName;
        }
    }
}
