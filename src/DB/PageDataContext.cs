/*
 * Exposes one shared binding source whose UninstallState reads a static PageTabData field.
 * SetUninstallState writes that field and raises PropertyChanged on the shared instance so bound
 * views re-read it.
 */
using System.ComponentModel;

namespace AppStore.DB
{
    /// <summary>
    /// 页面绑定数据（我的页面：0 显示应用更新 1 显示应用卸载）
    /// </summary>
    public class PageDataContext : INotifyPropertyChanged
    {
        private static readonly PageDataContext ThePageDataContext = new PageDataContext();

        public static readonly PageTabData ThePageTabData = new PageTabData();

        public event PropertyChangedEventHandler PropertyChanged;

        public int UninstallState => ThePageTabData.UninstallState;

        public static PageDataContext GetThePageDataContext()
        {
            return ThePageDataContext;
        }

        public static void SetUninstallState(int state)
        {
            ThePageTabData.UninstallState = state;
            // Writing ThePageTabData.UninstallState directly skips this event, so bound views keep
            // showing the old value.
            ThePageDataContext.PropertyChanged?.Invoke(ThePageDataContext, new PropertyChangedEventArgs(nameof(UninstallState)));
        }
    }

    public class PageTabData
    {
        public int UninstallState;
    }
}
