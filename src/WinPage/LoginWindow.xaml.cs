/*
 * Runs the login dialog: a phone number plus either a password or an SMS code goes through
 * UserNet. On success the user is stored in UserUtils, the login details are cached and the owning
 * MainWindow is refreshed. The code button starts a one-second DispatcherTimer that counts down
 * before the button reappears, and closing the window stops it. Owner is cast to MainWindow for
 * toasts and the refresh, so the window must be opened with a MainWindow as its owner.
 */
using AppStore.NetWork;
using AppStore.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AppStore.WinPage
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : Window
    {
        //验证码计时
        private DispatcherTimer CodeTimer;
        private int CodeInterval;

        public LoginWindow()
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
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 图标按钮的鼠标左键抬起（关闭窗口）
        /// </summary>
        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 切换密码登录/验证码登录
        /// </summary>
        private void LoginType_Checked(object sender, RoutedEventArgs e)
        {
            // PwdZone is null until the XAML has created it, so a Checked event raised before then
            // does nothing.
            if (PwdZone == null)
            {
                return;
            }
            PwdZone.Visibility = PwdTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            CodeZone.Visibility = CodeTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            //自动登录只用于密码登录
            AutoLoginCheck.Visibility = PwdZone.Visibility;
        }

        /// <summary>
        /// 验证码按钮点击
        /// </summary>
        private void CodeSendBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string mobile = MobileInput.Text;
            if (mobile.Length == 0)
            {
                ((MainWindow)Owner).ShowToast("请输入手机号");
                return;
            }
            //创建/刷新计时器
            CodeTimer?.Stop();
            CodeTimer = new DispatcherTimer();
            CodeTimer.Interval = new TimeSpan(0, 0, 1);
            CodeTimer.Tick += new EventHandler(CodeTimerHandler);
            CodeTimer.IsEnabled = true;
            // The label shows 60 at once, each tick lowers it by one, and the tick that finds 0
            // restores the button, so the wait is about 61 seconds.
            CodeInterval = 60; //间隔60S
            CodeSendBtn.Visibility = Visibility.Hidden;
            CodeSendTime.Visibility = Visibility.Visible;
            CodeSendTime.Text = "重新发送(" + CodeInterval.ToString() + "S)";
            //发送短信
            UserNet.SendSms(mobile, 0);
        }

        /// <summary>
        /// 计时器回掉方法
        /// </summary>
        public void CodeTimerHandler(object sender, EventArgs e)
        {
            if (CodeInterval == 0)
            {
                CodeTimer.Stop();
                // Nulling the timer lets Window_Closed and the next send click skip it.
                CodeTimer = null;
                CodeSendBtn.Visibility = Visibility.Visible;
                CodeSendTime.Visibility = Visibility.Hidden;
                return;
            }
            CodeInterval--;
            CodeSendTime.Text = "重新发送(" + CodeInterval.ToString() + "S)";
        }

        /// <summary>
        /// 密码变动
        /// </summary>
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (PasswordInput.Password.Length == 0)
            {
                // An empty box gets the PasswordHintText application resource as its background,
                // and typing clears it.
                PasswordInput.SetValue(PasswordBox.BackgroundProperty, Application.Current.Resources["PasswordHintText"]);
            }
            else
            {
                PasswordInput.Background = null;
            }
        }

        /// <summary>
        /// 登录按钮
        /// </summary>
        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            var main = (MainWindow)Owner;
            string mobile = MobileInput.Text;
            if (mobile.Length == 0)
            {
                main.ShowToast("请输入手机号");
                return;
            }
            bool byPassword = PwdTab.IsChecked == true;
            UserInfo user;
            if (byPassword)
            {
                if (PasswordInput.Password.Length == 0)
                {
                    main.ShowToast("请输入密码");
                    return;
                }
                user = UserNet.LoginByPassword(mobile, PasswordInput.Password, true);
            }
            else
            {
                if (CodeInput.Text.Length == 0)
                {
                    main.ShowToast("请输入验证码");
                    return;
                }
                // The agreement check applies only to code login; password login skips it.
                if (AgreeCheck.IsChecked != true)
                {
                    main.ShowToast("请先阅读并同意用户协议和隐私政策");
                    return;
                }
                user = UserNet.LoginByCode(mobile, CodeInput.Text, true);
            }
            // A null user means the login did not succeed, and the window stays open for another
            // try.
            if (user == null)
            {
                return;
            }
            //登录成功
            UserUtils.UserInfo = user;
            // The password is cached only when password login and auto-login are both chosen.
            // LoginSet is then 2, and 1 in every other case.
            bool autoLogin = byPassword && AutoLoginCheck.IsChecked == true;
            UserUtils.SaveLogginInfoByCache(new LogginInfo
            {
                mobile = mobile,
                password = autoLogin ? PasswordInput.Password : null,
                LoginSet = autoLogin ? 2 : 1
            });
            main.UpdateUserInfo();
            // A user without a nickname is sent to UserSetWindow right after logging in.
            if (string.IsNullOrEmpty(user.nickName))
            {
                new UserSetWindow { Owner = main }.Show();
            }
            Close();
        }

        /// <summary>
        /// 忘记密码
        /// </summary>
        private void ForgetBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The reset window takes this window's owner, not this window, so it stays valid after
            // the Close below.
            new PassResetWindow
            {
                Owner = Owner
            }.Show();
            Close();
        }

        private void BookLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // These pages open without an Owner, independent of the login window.
            new WebBookWindow { name = "用户协议", url = NetWorks.BookUrl }.Show();
        }

        private void PriLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            new WebBookWindow { name = "隐私政策", url = NetWorks.PriUrl }.Show();
        }
    }
}
