using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Api.MineNor.UI
{
    /// <summary>
    /// Shown while a payment waits for the ordering service. Its one button closes it, which
    /// cancels the wait.
    /// </summary>
    public class WaitWindow : Window
    {
        public WaitWindow(string cancelText)
        {
            Title = "Яндекс.Еда";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            var cancel = new Button { Content = cancelText, Padding = new Thickness(24, 8, 24, 8), Margin = new Thickness(16) };
            cancel.Click += (s, e) => Close();
            Content = cancel;
        }
    }
}
