/*
 * Shows a short text message in this window and then closes it on a timer. ShowToast sets the text
 * on the application dispatcher and restarts the timer, and the timer handler counts down and
 * closes the window on its second tick.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AppStore.WinPage
{
    /// <summary>
    /// ToastWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ToastWindow : Window
    {
        private DispatcherTimer ToastTimer;//提示关闭定时器
        /// <summary>
        /// Ticks left before the window closes; ShowToast sets it to 1.
        /// </summary>
        private int CodeInterval = 0;


        public ToastWindow()
        {
            InitializeComponent();
        }

        public void ShowToast(string toast)
        {
            if (Application.Current == null)
            {
                return;
            }
            // Queued on the application dispatcher so a caller on any thread can update the
            // controls.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                Toast.Text = toast;
                ToastG.Visibility = Visibility.Visible;
                this.Activate();
                if (ToastTimer != null)
                {
                    ToastTimer.Stop();
                    ToastTimer = null;
                }
                ToastTimer = new DispatcherTimer();
                // One specific message stays up 2000 ms per tick, so about 4 seconds in all; any
                // other stays about 1 second.
                ToastTimer.Interval = new TimeSpan(0, 0, 0, 0, toast.Equals("应用关闭中，请稍候...") ? 2000 : 500);
                ToastTimer.Tick += new EventHandler(CodeTimerHandler);
                ToastTimer.Start();
                CodeInterval = 1;
            }));
        }

        public void CodeTimerHandler(object sender, EventArgs e)
        {
            // The first tick only moves CodeInterval from 1 to 0, so the close happens on the
            // second tick.
            if (CodeInterval == 0)
            {
                ToastTimer.Stop();
                ToastTimer = null;
                this.Close();
            }
            else
            {
                CodeInterval--;
            }

            // When there is no application or main window, or the main window is minimized, the
            // window closes on any tick.
            if (Application.Current == null || Application.Current.MainWindow == null || Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                this.Close();
            }
        }

    }
}
