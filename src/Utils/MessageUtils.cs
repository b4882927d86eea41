/*
 * Shows short messages as toasts on the main window. Both methods queue the work on the WPF
 * dispatcher, so they can be called from any thread, and they show nothing when the main window is
 * missing or hidden. ShowNetBox displays only info, not title.
 */
using System.Windows;
using System.Windows.Threading;

namespace AppStore.Utils
{
    internal class MessageUtils
    {
        public static void ShowMainBox(string info)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate ()
            {
                var win = Application.Current.MainWindow;
                if (win != null && win.Visibility == Visibility.Visible)
                {
                    (win as MainWindow).ShowToast(info);
                }
            }));
        }

        public static void ShowNetBox(string info, string title)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate ()
            {
                var win = Application.Current.MainWindow;
                if (win != null && win.Visibility == Visibility.Visible)
                {
                    (win as MainWindow).ShowToast(info);
                }
            }));
        }
    }
}
