/*
 * Settings page that shows and edits the package deletion mode, close-button behavior, auto-update
 * flag and download folder held in SettingUtils.TheSettings. On load it copies the stored values
 * into the controls. Each control handler writes one field back and reassigns TheSettings to
 * itself so its setter runs. The free-space label is recomputed from the download path's drive on
 * load and after a folder change. Several clicks forward to MainWindow for the about page, the
 * update check and page-click handling.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AppStore.Utils;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace AppStore.Pages;

/// <summary>
/// PageSet.xaml 的交互逻辑
/// </summary>
public partial class PageSet : UserControl
{
    public PageSet()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PackageDel codes are 0 for RadioDelAf, 1 for RadioDelWeek and 2 for RadioDelNo, and
    /// UserControl_Loaded reads the same codes back. Reassigning TheSettings to itself runs its
    /// setter; writing the field alone only changes the object in memory.
    /// </summary>
    private void RadioDelAf_Checked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.PackageDel = 0;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    private void RadioDelWeek_Checked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.PackageDel = 1;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    private void RadioDelNo_Checked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.PackageDel = 2;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    /// <summary>
    /// ClosePath uses 0 for RadioCloseMin and 1 for RadioCloseExit.
    /// </summary>
    private void RadioCloseMin_Checked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.ClosePath = 0;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    private void RadioCloseExit_Checked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.ClosePath = 1;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    /// <summary>
    /// AutoUpdate is stored as 1 here and as 0 in AutoUpdate_Unchecked.
    /// </summary>
    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.AutoUpdate = 1;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    private void AutoUpdate_Unchecked(object sender, RoutedEventArgs e)
    {
        SettingUtils.TheSettings.AutoUpdate = 0;
        SettingUtils.TheSettings = SettingUtils.TheSettings;
    }

    

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        var theSetting = SettingUtils.TheSettings;
        // Forward slashes are shown as backslashes; the stored path itself is left unchanged.
        DownloadPath.Text = theSetting.DownloadPath.Replace("/", "\\");

        // A stored value outside 0 to 2 leaves all three delete radios unchecked.
        RadioDelAf.IsChecked = theSetting.PackageDel == 0;
        RadioDelWeek.IsChecked = theSetting.PackageDel == 1;
        RadioDelNo.IsChecked = theSetting.PackageDel == 2;

        AutoUpdate.IsChecked = theSetting.AutoUpdate == 1;
        RadioCloseMin.IsChecked = theSetting.ClosePath == 0;
        RadioCloseExit.IsChecked = theSetting.ClosePath == 1;
        ShowTheDriveSize();
    }

    public void SetTheUpFlag(bool set)
    {
        HasUpFlag.Visibility = set ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowTheDriveSize()
    {
        // Queued on the dispatcher with BeginInvoke, so the label is filled after the current
        // handler returns.
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
        {
            // The first character of the download path is used as the drive name, e.g. D from
            // "D:/Games".
            var drive = new DriveInfo(
                SettingUtils.TheSettings.DownloadPath.Substring(0,
                    1)); //获取驱动器
            var spaceLong = drive.AvailableFreeSpace;
            var spaceText = "当前目录所在磁盘分区可用空间：";
            // Shows whole gigabytes, then the remainder scaled to two truncated decimal digits.
            // For example, 5,905,580,032 bytes gives 5, and 536,870,912 × 100 / 1,073,741,824 =
            // 50, so the label shows 5.50G.
            spaceText += spaceLong / (1024 * 1024 * 1024) + "." +
                         ((spaceLong % (1024L * 1024 * 1024) * 100) / (1024 * 1024 * 1024)).ToString("00") + "G";
            SizeReseLabel.Text = spaceText;
        }));
    }

    private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        System.Diagnostics.Process.Start(SettingUtils.TheSettings.DownloadPath);
    }

    private void AboutBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Every open MainWindow is asked to show the about page, not only Application.MainWindow.
        foreach (var window in Application.Current.Windows)
        {
            if (window is MainWindow mainWindow)
            {
                mainWindow.ShowAboutPage();
            }
        }
    }

    private void DockPanel_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
    {
        var dialog = new CommonOpenFileDialog
        {
            InitialDirectory = SettingUtils.TheSettings.DownloadPath.Replace("/", "\\"),
            IsFolderPicker = true
        };
        if (dialog.ShowDialog() == CommonFileDialogResult.Ok) // 判断是否选择了文件夹  
        {
            // CheckDownloadPath returns null for an accepted folder and a message otherwise; on a
            // message the old path stays in place.
            string result = Files.CheckDownloadPath(dialog.FileName);
            if (result != null)
            {
                MessageUtils.ShowMainBox(result);
                return;
            }
            DownloadPath.Text = dialog.FileName;
            SettingUtils.TheSettings.DownloadPath = dialog.FileName;
            SettingUtils.TheSettings = SettingUtils.TheSettings;
            // Free space is recomputed because the new folder may be on another drive.
            ShowTheDriveSize();
        }
    }

    private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow != null) ((MainWindow)mainWindow).CheckUpdate(true);
    }
    /// <summary>
    /// 滚动到顶部
    /// </summary>
    public void ScrollTop()
    {
        ScrollViewer.ScrollToTop();
    }

    public void UpdateTheAutoUpdate()
    {
        var theSetting = SettingUtils.TheSettings;
        // Re-syncs only the checkbox from the stored AutoUpdate value; the other controls are not
        // refreshed.
        AutoUpdate.IsChecked = theSetting.AutoUpdate == 1;
    }

    private void SetPage_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // PreviewMouseDown tunnels, so this runs for any press inside the page before child
        // controls receive it.
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow != null) ((MainWindow)mainWindow).PageClick(false);
    }
}
