using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace PriviFen.App
{
    /// <summary>A short message over the game: shown on a colour for a moment, then hidden.</summary>
    public sealed class Toast : ContentControl
    {
        public Toast()
        {
            Visibility = Visibility.Collapsed;
        }

        public async Task ShowAsync(string message, Color color)
        {
            Content = message;
            Background = new SolidColorBrush(color);
            Visibility = Visibility.Visible;
            await Task.Delay(2000);
            Visibility = Visibility.Collapsed;
        }
    }
}
