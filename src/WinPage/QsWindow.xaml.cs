/*
 * Collects a feedback message and a contact detail and submits them. The input box is capped at 12
 * lines. Instead of scrolling, the window grows 18 pixels per line beyond 5, while the mouse wheel
 * scrolls the box one line at a time. Submitting needs both fields filled, encrypts each one
 * separately and reports through the owner, which is cast to MainWindow and so must be one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppStore.Utils;
using AppStore.NetWork;

namespace AppStore.WinPage
{
    /// <summary>
    /// QsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class QsWindow : Window
    {
        public QsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 图标按钮的鼠标左键抬起（关闭窗口）
        /// </summary>
        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 窗口初始化
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 关闭按钮
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void QsInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The hint is shown only while the box is empty.
            QsInputHide.Visibility = QsInput.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
            //超过13行截断（粘贴时一次会超过好几行，截到第13行之前）
            if (QsInput.LineCount >= 13)
            {
                QsInput.Text = QsInput.Text.Substring(0, QsInput.GetCharacterIndexFromLineIndex(12) - 1);
                QsInput.SelectionStart = QsInput.Text.Length;
            }
            //禁用滚动条
            if (QsInput.LineCount > 5)
            {
                // E.g. 8 lines gives (8-5)*18+450 = 504; with the 12-line cap the window reaches
                // at most 576.
                Height = (QsInput.LineCount - 5) * 18 + 450;  //正常高度450
            }
            else
            {
                Height = 450;
            }
        }

        /// <summary>
        /// 滚轮滚动
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (QsInput.IsFocused)
            {
                // Wheel down targets the line after the last visible one, clamped to the last
                // line; wheel up targets the line before the first visible one, clamped to 0.
                if (e.Delta < 0)
                {
                    //最后可见行
                    int to = QsInput.GetLastVisibleLineIndex() + 1;
                    if (to > QsInput.LineCount - 1)
                    {
                        to = QsInput.LineCount - 1;
                    }
                    QsInput.ScrollToLine(to);
                }
                else
                {
                    //第一行
                    int to = QsInput.GetFirstVisibleLineIndex() - 1;
                    if (to < 0)
                    {
                        to = 0;
                    }
                    QsInput.ScrollToLine(to);
                }
            }
        }

        /// <summary>
        /// 发送按钮
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //检查建议内容
            if (QsInput.Text.Length == 0)
            {
                ((MainWindow)Owner).ShowToast("请填写建议内容");
                return;
            }
            //检查联系方式
            if (MobileInput.Text.Length == 0)
            {
                ((MainWindow)Owner).ShowToast("请填写联系方式");
                return;
            }
            //提交意见反馈
            if (UserNet.FeedbackEnc(Strings.AESEncryptedString(QsInput.Text), Strings.AESEncryptedString(MobileInput.Text)) != null)
            {
                ((MainWindow)Owner).ShowToast("已反馈给管理员");
                // Reached only when FeedbackEnc returns non-null; otherwise the window stays open
                // with no toast.
                Close(); //关闭窗口
            }
        }

        /// <summary>
        /// Tab/Shift+Tab/上下左右按钮取消强制聚焦按钮
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab, Up and Down, including Alt combinations read through SystemKey, are marked
            // handled so they do not move focus.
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
