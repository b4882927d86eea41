/*
 * A TextBlock drawn as a clickable ✕ with padding and a hand cursor. The Transparent background,
 * unlike a null one, lets clicks on the padding hit the control.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace AppStore.Control
{
    /// <summary>
    /// 关闭图标按钮
    /// </summary>
    public class IconButton : TextBlock
    {
        public IconButton()
        {
            Text = "✕";
            FontSize = 16;
            Padding = new System.Windows.Thickness(6, 2, 6, 2);
            Background = System.Windows.Media.Brushes.Transparent;
            Cursor = Cursors.Hand;
        }
    }
}
