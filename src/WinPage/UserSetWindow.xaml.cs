/*
 * Collects a nickname and an optional avatar for the signed-in user and saves both in one server
 * call when the save button is pressed. An avatar chosen through ImageClipWindow is uploaded by
 * HeadImageCreated. UploadFileCompletedHandler only stores and previews the returned URL until the
 * save.
 */
using AppStore.NetWork;
using AppStore.Utils;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AppStore.WinPage
{
    /// <summary>
    /// UserSetWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UserSetWindow : Window
    {
        string? TheHeadUrl;
        public UserSetWindow()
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
            // Offers image files only, with no gif and no all-files choice.
            dig.Filter = @"(*.jpg,*.png,*.jpeg,*.bmp)|*.jpg;*.png;*.jpeg;*.bmp;";
            dig.Multiselect = false;
            if (dig.ShowDialog().Value)
            {
                ImageClipWindow img = new ImageClipWindow();
                img.ImageUrl = dig.FileName;
                img.Owner = this;
                img.Show();
            }
        }

        public void UploadFileCompletedHandler(string tag,string url)
        {
            TheHeadUrl = url;
            HeadImage.Source = new BitmapImage(new Uri(url,UriKind.Absolute));
        }

        public void HeadImageCreated (string path)
        {
            UploadNet net = new UploadNet("head", new UploadNet.UploadFileCompletedHandler(this.UploadFileCompletedHandler));//上传头像
            net.Upload(path,"","");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IdLabel.Text = "注册账号："+ UserUtils.UserInfo.mobile;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The default nickname is the last four characters of the mobile number, e.g. 12345678
            // gives 5678; a number of four or fewer characters is used whole.
            string defaultName;
            if (UserUtils.UserInfo.mobile.Length > 4)
            {
                defaultName = UserUtils.UserInfo.mobile.Substring(UserUtils.UserInfo.mobile.Length - 4, 4);
            }
            else
            {
                defaultName = UserUtils.UserInfo.mobile;
            }
            // An empty input falls back to that default.
            string name = NickNameInput.Text.Length == 0 ? defaultName : NickNameInput.Text;
            if (UserNet.UpdateInfo(TheHeadUrl, name) !=null)
            {
                UserUtils.UserInfo.nickName = name;
                if (TheHeadUrl != null)
                {
                    UserUtils.UserInfo.headImg = TheHeadUrl;
                }
                // Refreshes the main window found among the app's open windows and closes this
                // one; if no main window is found, this window stays open after a successful save.
                foreach (Window win in Application.Current.Windows)
                {
                    if (win is MainWindow main)
                    {
                        main.UpdateUserInfo();
                        this.Close();
                    }
                }
            }
            
        }

        private void NickNameInput_KeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
