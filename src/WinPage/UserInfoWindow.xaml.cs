/*
 * Shows and edits the signed-in user's profile for the main window, which must be this window's
 * Owner because it is cast on every save. The nickname is edited inline. Choosing an avatar opens
 * ImageClipWindow; HeadImageCreated uploads a local image path, and the resulting URL arrives in
 * UploadFileCompletedHandler. Both kinds of edit end in SaveChanged, which updates
 * UserUtils.UserInfo and refreshes the main window only when the server call returns non-null.
 * QuitBtn_Click logs out and may downgrade a saved auto-login.
 */
using AppStore.NetWork;
using AppStore.Utils;
using Microsoft.Win32;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AppStore.WinPage
{
    /// <summary>
    /// UserInfoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserInfoWindow : Window
    {
        /// <summary>
        /// Avatar URL sent with each save; it stays null for a user without an avatar, and then the
        /// stored headImg is left unchanged.
        /// </summary>
        string? TheHeadUrl;
#pragma warning disable CS8602
        public UserInfoWindow()
        {
            InitializeComponent();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void NickNameInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void HeadZone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog dig = new OpenFileDialog();
            dig.Filter = @"(*.jpg,*.png,*.jpeg,*.bmp,*.gif)|*.jpg;*.png;*.jpeg;*.bmp;*.gif|All files(*.*)|*.*";
            dig.Multiselect = false;
            // ShowDialog returns a nullable bool; Value is true only when a file was picked.
            if (dig.ShowDialog().Value)
            {
                ImageClipWindow img = new ImageClipWindow();
                img.ImageUrl = dig.FileName;
                // Shown modeless, with this window as its owner.
                img.Owner = this;
                img.Show();
            }
        }

        public void UploadFileCompletedHandler(string tag,string url)
        {
            TheHeadUrl = url;
            HeadImage.Source = new BitmapImage(new Uri(url,UriKind.Absolute));
            SaveChanged();
            //上传成功后保存
        }

        private void SaveChanged()
        {
            // Saves the label's text, not the input box's; NickNameInput_KeyDown copies the input
            // into the label before calling this.
            if (UserNet.UpdateInfo(TheHeadUrl, NickNameLabel.Text) != null)
            {
                UserUtils.UserInfo.nickName = NickNameLabel.Text;
                if (TheHeadUrl != null)
                {
                    UserUtils.UserInfo.headImg = TheHeadUrl;
                }
                ((MainWindow)Owner).UpdateUserInfo();
            }
            
        }

        public void HeadImageCreated (string path)
        {
            UploadNet net = new UploadNet("head", new UploadNet.UploadFileCompletedHandler(this.UploadFileCompletedHandler));//上传头像
            net.Upload(path,"","");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IdLabel.Text = "注册账号："+ UserUtils.UserInfo.mobile;
            NickNameLabel.Text = UserUtils.UserInfo.nickName;
            NickNameInput.Text = UserUtils.UserInfo.nickName;
            if (UserUtils.UserInfo.headImg != null)
            {//加载用户头像
                TheHeadUrl = UserUtils.UserInfo.headImg;
                HeadImage.Source = new BitmapImage(new Uri(TheHeadUrl, UriKind.Absolute));
            }
            // The checkbox for cancelling auto-login appears only when the saved login mode,
            // LoginSet, is 2.
            if(UserUtils.LogginInfoSet != null && UserUtils.LogginInfoSet.info != null && UserUtils.LogginInfoSet.info.LoginSet == 2)
            {
                CancelAuto.Visibility = Visibility.Visible;
            }
            else
            {
                CancelAuto.Visibility = Visibility.Hidden;
            }
        }

        private void QuitBtn_Click(object sender, RoutedEventArgs e)
        {
            // If logout returns null, nothing is cleared and the window stays open.
            if(UserNet.Logout(UserUtils.UserInfo.mobile) != null)
            {//退出登录
                UserUtils.UserInfo = null;
                LogginInfo saveInfo = UserUtils.LogginInfoSet.info;
                if(saveInfo != null && saveInfo.LoginSet == 2)
                {//如果之前的状态是自动登录
                    // With the box checked, a mode-2 saved login is lowered to mode 1 before it is
                    // cached; otherwise it is cached unchanged.
                    if (CancelAuto.IsChecked.Value)
                    {
                        saveInfo.LoginSet = 1;
                    }
                }
                UserUtils.SaveLogginInfoByCache(saveInfo);
                ((MainWindow)Owner).UpdateUserInfo();
                Close();
            }
        }

        private void IconButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void LabelLine_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EditLine.Visibility = Visibility.Visible;
            LabelLine.Visibility = Visibility.Hidden;
            // Copying the text and setting focus are queued on the dispatcher, so they run after
            // this event has made the edit line visible.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                NickNameInput.Text = NickNameLabel.Text;
                NickNameInput.Focus();
            }));
        }

        private void NickNameInput_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == System.Windows.Input.Key.Return)
            {
                EditLine.Visibility = Visibility.Hidden;
                LabelLine.Visibility = Visibility.Visible;
                // Enter always leaves edit mode; an empty input keeps the old nickname and sends
                // nothing to the server.
                if(NickNameInput.Text.Length > 0)
                {
                    NickNameLabel.Text=NickNameInput.Text;
                    SaveChanged();
                }
            }
        }
    }
}
