/*
 * Shares one process-wide picker state (an enabled flag and a chosen storage file), holds a list
 * of file types, and picks a XAML template for each list item by its kind. Storage files and
 * folders get their own templates, and string markers select one of three empty-state templates.
 */
namespace PriviFen.App
{
    public sealed class RomsPickerData
    {
        public static RomsPickerData Default { get; private set; }
        /// <summary>
        /// The static constructor runs before Default is first read, so readers never see it null,
        /// and only this class can replace it.
        /// </summary>
        static RomsPickerData()
        {
            Default = new RomsPickerData();
        }
        public bool Enabled { get; set; }
        public Windows.Storage.StorageFile RomFile { get; set; }
    }
    public sealed class RomsPickerArguments
    {
        public string[] FileTypes { get; set; }
    }
    public sealed class RomsPickerDataTemplateSelector : Windows.UI.Xaml.Controls.DataTemplateSelector
    {
        public Windows.UI.Xaml.DataTemplate StorageFolderTemplate { get; set; }
        public Windows.UI.Xaml.DataTemplate StorageFileTemplate { get; set; }
        public Windows.UI.Xaml.DataTemplate RecentEmptyTemplate { get; set; }
        public Windows.UI.Xaml.DataTemplate BrowseEmptyTemplate { get; set; }
        public Windows.UI.Xaml.DataTemplate FolderEmptyTemplate { get; set; }
        protected override Windows.UI.Xaml.DataTemplate SelectTemplateCore(object item)
        {
            return base.SelectTemplateCore(item);
        }

        protected override Windows.UI.Xaml.DataTemplate SelectTemplateCore(object item, Windows.UI.Xaml.DependencyObject container)
        {
            if (item is Windows.Storage.StorageFile)
            {
                return this.StorageFileTemplate;
            }
            else if (item is Windows.Storage.StorageFolder)
            {
                return this.StorageFolderTemplate;
            }
            else
            {
                var info = item as string;
                if (info != null)
                {
                    // Matching ignores case, so "Recent" or "BROWSE" still match; any other
                    // string, even an empty one, gets FolderEmptyTemplate.
                    if (info.Equals("recent", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return this.RecentEmptyTemplate;

                    }
                    else if (info.Equals("browse", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return this.BrowseEmptyTemplate;

                    }
                    else
                    {
                        return this.FolderEmptyTemplate;
                    }
                }
            }
            // Items that are none of these, such as null, fall back to the base selector.
            return base.SelectTemplateCore(item, container);
        }
    }
}
