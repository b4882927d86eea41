/*
 * Resets a password from a phone number, an SMS code and a new password typed twice. Sending a
 * code starts a one-second DispatcherTimer that counts CodeInterval down from 60, showing a
 * countdown label in place of the send button until it runs out. Closing the window stops the
 * timer. The submit button is enabled only through CheckSetBtn, which each input change calls; a
 * successful reset notifies every open MainWindow and closes.
 */
using AppStore.NetWork;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AppStore.WinPage
{
    /// <summary>
    /// PassResetWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PassResetWindow : Window
    {
        //验证码计时
        private DispatcherTimer CodeTimer;
        /// <summary>
        /// Seconds left before the send button returns; only meaningful while CodeTimer is not
        /// null.
        /// </summary>
        private int CodeInterval;

        public PassResetWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 关闭时停掉验证码计时器
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            CodeTimer?.Stop();
        }

        /// <summary>
        /// 网格鼠标左键按住（点击拖动）
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 手机号变动
        /// </summary>
        private void MobileInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckSetBtn(); //检查按钮状态
        }

        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The login window is opened under this window's owner before this one closes, so the
            // owner relationship carries over.
            new LoginWindow()
            {
                Owner = Owner
            }.Show();
            Close();
        }

        /// <summary>
        /// 验证码变动
        /// </summary>
        private void CodeInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckSetBtn(); //检查按钮状态
        }

        /// <summary>
        /// 验证码按钮点击
        /// </summary>
        private void CodeSendBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //获取手机号
            string mobile = MobileInput.Text;
            // An empty number sends nothing and starts no countdown.
            if (mobile == null || mobile.Length == 0) return;
            //发送验证码
            SendSmsBtn(mobile);
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        private void SendSmsBtn(string mobile)
        {
            //创建/刷新计时器
            CodeTimer?.Stop();
            // Any running countdown is stopped before the new timer replaces it, so repeated sends
            // never leave two timers ticking on the shared CodeInterval.
            CodeTimer = new DispatcherTimer();
            CodeTimer.Interval = new TimeSpan(0, 0, 1); //时间
            CodeTimer.Tick += new EventHandler(CodeTimerHandler); //回掉方法
            CodeTimer.IsEnabled = true; //是否启用
            CodeInterval = 60; //间隔60S
                               //设置按钮显示
            CodeSendBtn.Visibility = Visibility.Hidden;
            CodeSendTime.Visibility = Visibility.Visible;
            CodeSendTime.Text = "重新发送(" + CodeInterval.ToString() + "S)";
            //发送短信
            UserNet.SendSms(mobile, 1);
        }

        /// <summary>
        /// 计时器回掉方法
        /// </summary>
        public void CodeTimerHandler(object sender, EventArgs e)
        {
            //间隔减少
            if (CodeInterval == 0)
            {
                CodeTimer.Stop();
                // Null marks that no countdown is running; Window_Closed and SendSmsBtn both
                // tolerate it through the null-conditional stop.
                CodeTimer = null; //释放计时器
                                  //设置按钮显示
                CodeSendBtn.Visibility = Visibility.Visible;
                CodeSendTime.Visibility = Visibility.Hidden;
                return;
            }
            // The label starts at 60 and drops by one per tick; the tick after it reads 0 takes
            // the branch above and restores the button, so a full countdown lasts about 61
            // seconds.
            CodeInterval--;
            CodeSendTime.Text = "重新发送(" + CodeInterval.ToString() + "S)";
        }

        /// <summary>
        /// 检查提交按钮状态
        /// </summary>
        private void CheckSetBtn()
        {
            // The SMS code field is not checked here, only a non-empty number and two identical
            // non-empty passwords.
            SetBtn.IsEnabled = MobileInput.Text.Length > 0 && PasswordInput.Password.Length > 0 && PasswordInput.Password.Equals(PasswordCheckInput.Password);
        }

        /// <summary>
        /// 修改密码按钮点击
        /// </summary>
        private void SetBtn_Click(object sender, RoutedEventArgs e)
        {
            // A non-null result from ForgetPwd counts as success; on null the window stays open
            // with its inputs unchanged.
            if (UserNet.ForgetPwd(MobileInput.Text, CodeInput.Text, PasswordInput.Password) != null)
            {
                // Every open MainWindow is notified, not only the owner.
                foreach (Window win in Application.Current.Windows)
                {
                    if (win is MainWindow main)
                    {
                        main.ResetPasswordSuc(); //重置密码成功
                    }
                }
                Close(); //关闭窗口
            }
        }

        /// <summary>
        /// 密码变动
        /// </summary>
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (PasswordInput.Password.Length == 0)
            {
                // An empty box shows the PasswordHintText resource as its background and typing
                // clears it; the confirmation box below does the same.
                PasswordInput.SetValue(PasswordBox.BackgroundProperty, Application.Current.Resources["PasswordHintText"]);
            }
            else
            {
                PasswordInput.Background = null;
            }
            CheckSetBtn(); //检查按钮状态
        }

        /// <summary>
        /// 重复密码变动
        /// </summary>
        private void PasswordCheckInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (PasswordCheckInput.Password.Length == 0)
            {
                PasswordCheckInput.SetValue(PasswordBox.BackgroundProperty, Application.Current.Resources["PasswordHintText"]);
            }
            else
            {
                PasswordCheckInput.Background = null;
            }
            CheckSetBtn(); //检查按钮状态
        }
    }
}
