/*
 * Sends a picker continuation activation to the page shown in the window's root frame. Continue
 * takes the frame from the current window and switches on the activation kind, either at once when
 * on the frame's UI thread or by queuing the same switch on that thread at high priority. Each
 * static helper casts the arguments to its picker type and passes them on only when the frame's
 * content implements the matching continuable interface. Activation kinds other than the three
 * picker kinds are ignored.
 */
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Pcestalgia
{
    class ContinuationManager
    {
        static int Continue_FileOpenPicker(IContinuationActivatedEventArgs args, Frame rootFrame)
        {
            // The explicit cast depends on Continue having matched args.Kind to
            // PickFileContinuation before calling here.
            FileOpenPickerContinuationEventArgs openPickerCont = (FileOpenPickerContinuationEventArgs)args;
            var page = rootFrame.Content as PriviFen.App.IFileOpenPickerContinuable;
            // An empty frame or a page without the interface gets nothing, and Continue discards
            // the return value of 0.
            if (page != null) page.ContinueFileOpenPicker(openPickerCont);
            return 0;
        }
        static int Continue_FileSavePicker( IContinuationActivatedEventArgs args, Frame rootFrame)
        {
            FileSavePickerContinuationEventArgs savePickerCont = (FileSavePickerContinuationEventArgs)args;
            var page = rootFrame.Content as PriviFen.App.IFileSavePickerContinuable;
            if (page != null) page.ContinueFileSavePicker(savePickerCont);
            return 0;
        }
        static int Continue_FolderPicker(IContinuationActivatedEventArgs args, Frame rootFrame)
        {
            FolderPickerContinuationEventArgs folderPickerCont = (FolderPickerContinuationEventArgs)args;
            var page = rootFrame.Content as PriviFen.App.IFolderPickerContinuable;
            if (page != null) page.ContinueFolderPicker(folderPickerCont);
            return 0;
        }
        /// <summary>
        /// Gives null both for an empty frame and for content that is not a GamePage.
        /// </summary>
        static PriviFen.App.GamePage GamePage(Frame rootFrame)
        {
            return rootFrame.Content == null ? null : rootFrame.Content as PriviFen.App.GamePage;
        }

        public void Continue( IContinuationActivatedEventArgs args)
        {
            // Assumes the window content is a Frame, which App.OnActivated checks before calling
            // Continue.
            Frame rootFrame = Window.Current.Content as Frame;

            // Make sure we are running on the main UI thread for the window
            if (rootFrame.Dispatcher.HasThreadAccess)
            {
                switch (args.Kind)
                {
                    case ActivationKind.PickFileContinuation:
                        Continue_FileOpenPicker(args, rootFrame);
                        break;
                    case ActivationKind.PickSaveFileContinuation:
                        Continue_FileSavePicker(args, rootFrame);
                        break;
                    case ActivationKind.PickFolderContinuation:
                        Continue_FolderPicker(args, rootFrame);
                        break;
                }
            }
            else
            {
                // If we are not on the UI thread we need to dispatch the handler for this contract to the UI thread
                var ignore = rootFrame.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.High,
                    () =>
                    {
                        // The lambda captures args and rootFrame and runs this switch later on the
                        // UI thread. The dispatch operation is not awaited, so Continue returns
                        // before the page is called.
                        switch (args.Kind)
                        {
                            case ActivationKind.PickFileContinuation:
                                Continue_FileOpenPicker(args, rootFrame);
                                break;
                            case ActivationKind.PickSaveFileContinuation:
                                Continue_FileSavePicker(args, rootFrame);
                                break;
                            case ActivationKind.PickFolderContinuation:
                                Continue_FolderPicker(args, rootFrame);
                                break;
                        }
                    }
                );
            }
        }
    }
}
