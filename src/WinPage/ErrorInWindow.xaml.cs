/*
 * Tells the user an app's uninstaller was not found or failed. AppName must be set before the
 * window loads, since Window_Loaded builds the message from it, and a null name shows as empty
 * quotes. Closing via the icon leaves DialogResult unset, so a ShowDialog caller gets false.
 */
using System.Windows;
using System.Windows.Input;

namespace AppStore.WinPage
{
    /// <summary>
    /// ErrorInWindow.xaml 的交互逻辑（卸载程序找不到或卸载失败）
    /// </summary>
    public partial class ErrorInWindow : Window
    {
        public string AppName;

        public ErrorInWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ErrorLabel.Text = "没有找到“" + AppName + "”的卸载程序或卸载失败，请到系统设置中卸载";
        }

        /// <summary>
        /// 图标按钮的鼠标左键抬起（关闭窗口）
        /// </summary>
        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 确定按钮，返回 true 让列表刷新
        /// </summary>
        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
