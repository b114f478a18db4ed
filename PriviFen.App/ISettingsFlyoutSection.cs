using Windows.UI.Xaml;

namespace PriviFen.App
{
    /// <summary>A section that the app adds to the general settings; SettingsPivot creates it from SettingsFlyoutGeneralSectionType.</summary>
    public interface ISettingsFlyoutSection
    {
        UIElement Control { get; }
    }
}
