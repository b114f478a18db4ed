using Windows.ApplicationModel.Activation;

namespace PriviFen.App
{
    /// <summary>A page that takes the file an open picker returns with.</summary>
    public interface IFileOpenPickerContinuable
    {
        void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs args);
    }

    /// <summary>A page that takes the file a save picker returns with.</summary>
    public interface IFileSavePickerContinuable
    {
        void ContinueFileSavePicker(FileSavePickerContinuationEventArgs args);
    }

    /// <summary>A page that takes the folder a folder picker returns with.</summary>
    public interface IFolderPickerContinuable
    {
        void ContinueFolderPicker(FolderPickerContinuationEventArgs args);
    }
}
