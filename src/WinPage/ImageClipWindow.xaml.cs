/*
 * Lets the user pick a round 192-pixel region of a picture and save it as a PNG. Window_Loaded
 * scales the picture so its shorter side is 192, sizes the window and draws a mask with a circular
 * hole. Dragging on the mask moves the hole within the picture. The hole offset kept in
 * OffSetHasX/OffSetHasY is the state shared by dragging and saving. Saving points the image brush
 * at that region, renders Canvas to a file and hands the path to the owning window; ImageUrl must
 * be set before the window loads.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AppStore.WinPage
{
    /// <summary>
    /// ImageClipWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ImageClipWindow : Window
    {
        /// <summary>
        /// Must be an absolute URI string, because Window_Loaded parses it with UriKind.Absolute.
        /// </summary>
        public string ImageUrl;

        //按下鼠标
        private double DownX;
        private double DownY;
        //上次偏移
        private double OffSetX;
        /// <summary>
        /// Negated hole offset captured at mouse down; each move adds the drag distance to it, so a
        /// drag is relative to where the hole already was.
        /// </summary>
        private double OffSetY;
        //剪接图和遮罩（无需减去104）
        private double ImageHeightOff = 1;
        /// <summary>
        /// Viewbox size as a fraction of the scaled picture; both start at 1 and Window_Loaded sets
        /// them to 192 divided by the scaled side.
        /// </summary>
        private double ImageWidthOff = 1;
        //遮罩偏移
        private double OffSetHasX;
        /// <summary>
        /// Top-left offset of the circular hole in mask coordinates, written only by SetClipMomal
        /// and read by mouse down and save.
        /// </summary>
        private double OffSetHasY;

        public ImageClipWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 设置遮罩层
        /// </summary>
        private void SetClipMomal(double offsetX, double offsetY)
        {
            OffSetHasX = offsetX;
            OffSetHasY = offsetY;
            // Xor of the full rectangle and the 192-wide circle leaves the rectangle with a round
            // hole, so the mask covers everything except the circle. The circle's centre is 96
            // plus the offset, so offset (0,0) puts it flush with the top-left corner.
            CombinedGeometry geometry = new CombinedGeometry();
            //设置合并模式（异或）
            geometry.GeometryCombineMode = GeometryCombineMode.Xor;
            //要合并的几何图形 几个矩形取并集
            geometry.Geometry1 = new RectangleGeometry(new Rect(0, 0, RootView.Width, RootView.Height - 104)); //减去底部104像素按钮区域
            geometry.Geometry2 = new EllipseGeometry(new Point(96 + offsetX, 96 + offsetY), 96, 96); //圆心和半径
            //完整图形
            ClipMomal.Clip = geometry;
        }

        /// <summary>
        /// 窗体加载
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //加载图片
            BitmapImage img = new BitmapImage(new Uri(ImageUrl, UriKind.Absolute));
            ClipImage.Source = img;
            //设置画刷效果
            ImageBrush.ImageSource = img;
            //计算缩放长宽
            if (img.Height > img.Width)
            {
                // The shorter side becomes 192 so the circle always fits; e.g. a 400x800 picture
                // becomes 192x384, giving ImageWidthOff 1 and ImageHeightOff 0.5.
                ClipImage.Width = 192;
                ClipImage.Height = 192 * img.Height / img.Width;
            }
            else
            {
                ClipImage.Width = 192 * img.Width / img.Height;
                ClipImage.Height = 192;
            }
            //计算剪接占比
            ImageWidthOff = (192 / ClipImage.Width);
            ImageHeightOff = (192 / ClipImage.Height);
            //重置窗口高度
            RootView.Height = ClipImage.Height + 120;
            RootView.Width = ClipImage.Width + 68;
            //剪接遮罩设置
            SetClipMomal(0, 0);
        }

        /// <summary>
        /// 遮罩按下
        /// </summary>
        private void ClipMomal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //获取的坐标点，无法获取（缩放画面）相对Canvas的坐标
            Point tempPt = e.GetPosition(ClipMomal);
            DownX = tempPt.X;
            DownY = tempPt.Y;
            // Stored negated so MouseMove can add the drag distance in the same sign it clamps in.
            OffSetX = -OffSetHasX;
            OffSetY = -OffSetHasY;
        }

        /// <summary>
        /// 遮罩移动（鼠标按住移动）
        /// </summary>
        private void ClipMomal_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                //获取的坐标点，无法获取（缩放画面）相对Canvas的坐标
                Point tempPt = e.GetPosition(ClipMomal);
                //垂直边界（上中下）
                double offY = OffSetY + (DownY - tempPt.Y);
                // offY is the negative hole offset, so keeping it at most 0 stops the hole above
                // the top, and keeping it at least 192 minus the mask height keeps its bottom
                // inside. E.g. hole at 10, press at Y=50, drag to Y=80: offY = -10 + (50-80) =
                // -40, so the hole moves to 40; with a 300-high mask the lowest allowed offset is
                // 108.
                if (offY > 0)
                    offY = 0;
                if (ClipMomal.ActualHeight + offY < 192)
                    offY = 192 - ClipMomal.ActualHeight;
                //水平边界（左中右）
                double offX = OffSetX + (DownX - tempPt.X);
                // Same clamping horizontally, between 0 and the mask width minus 192.
                if (offX > 0)
                    offX = 0;
                if (ClipMomal.ActualWidth + offX < 192)
                    offX = 192 - ClipMomal.ActualWidth;
                //剪接遮罩设置
                SetClipMomal(-offX, -offY);
            }
        }

        /// <summary>
        /// 保存按钮
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            //裁剪
            ImageBrush.Viewbox = new Rect(OffSetHasX / ClipImage.ActualWidth, OffSetHasY / ClipImage.ActualHeight, ImageWidthOff, ImageHeightOff);
            //创建图片文件
            string Path = $"{Utils.Files.FILE_IMG_DIR_PATH}/{DateTime.Now.ToString("yyyyMMddHHmmss")}.png";
            // The viewbox set just before is in fractions of the brush source: hole offset over
            // scaled size gives the start, ImageWidthOff/ImageHeightOff the size, e.g. offset 40
            // of 384 gives a top near 0.104 and a height of 0.5. The file is named by the current
            // second, so two saves in the same second share a path.
            if (Utils.Files.CreatePNG(Canvas, Path))
            {
                // Only UserSetWindow and UserInfoWindow owners receive the path and close this
                // window; with any other owner the file is written and the window stays open.
                if (Owner is UserSetWindow set)
                {
                    set.HeadImageCreated(Path); //成功回调
                    Close();
                }
                if (Owner is UserInfoWindow info)
                {
                    info.HeadImageCreated(Path); //成功回调
                    Close();
                }
            }
            else
            {
                Utils.MessageUtils.ShowNetBox("保存图片出错", "错误");
            }
        }

        /// <summary>
        /// 取消按钮
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Tab/Shift+Tab/上下左右按钮取消强制聚焦按钮
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System, so the real key is read from SystemKey;
            // marking Tab, Up and Down handled keeps them from moving focus.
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
