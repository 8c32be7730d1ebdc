using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorvoRio.Remote.App.Web;

/// Window whose entire client area is a WebView2; the caption strip gets the
/// brand colours painted by `TitleBar`.
public class WebWindow : Window
{
    public WebHost Host { get; } = new();

    public WebWindow(string title, double width, double height)
    {
        Title = title;
        Width = width;
        Height = height;
        // The WebView is the whole content, so the window has no WPF controls of its own.
        Content = Host.View;
        Background = Brushes.Transparent;

        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Called before the window is shown, so there is no HWND yet and painting waits for
        // SourceInitialized.
        TitleBar.Apply(this);
    }
}
