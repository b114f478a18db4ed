/*
 * A Windows Phone page that lets the user choose a ROM file in one of three ways: from a recent
 * list built from the app's most recently used files, by browsing folders under a configured game
 * folder, or through the system file picker. Browsing keeps a stack of folders whose top is the
 * folder shown; choosing a subfolder pushes it and Up pops it. The back key, Cancel and every file
 * choice end in Dismiss, which records the result in RomsPickerData, saves the pivot index, folder
 * stack and file in static properties, and goes back in the frame. On the next visit OnNavigatedTo
 * reuses the saved stack, and UpdateBrowseContent scrolls to the saved file once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel.Activation;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace PriviFen.App
{
	public sealed partial class RomsPicker : Page, IFileOpenPickerContinuable, IFolderPickerContinuable
	{
		#region Constructors
		public RomsPicker()
		{
			this.InitializeComponent();
		}
		#endregion

		#region Private Properties
		private RomsPickerArguments Arguments { get; set; }
		/// <summary>
		/// The bottom entry is the root folder and the top is the folder listed, so a count above
		/// one means there is a parent to go up to.
		/// </summary>
		private Stack<StorageFolder> FoldersStack { get; set; }
		#endregion

		#region Public Static Properties
		/// <summary>
		/// These statics outlive the page instance: Dismiss writes them and the next OnNavigatedTo
		/// reads them back.
		/// </summary>
		public static int SelectedPivotIndex { get; set; }
		public static Stack<StorageFolder> PreviousFoldersStack { get; set; }
		public static StorageFile PreviousSelectedRomFile { get; set; }
		#endregion

		#region Public Properties
		/// <summary>
		/// Null when the stack is empty, which happens when no root folder is configured or it
		/// could not be opened.
		/// </summary>
		public StorageFolder CurrentFolder
		{
			get
			{
				if (this.FoldersStack.Count == 0)
				{
					return null;
				}
				return this.FoldersStack.Peek();
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Gives null both when no path is configured and when opening the path throws, so callers
		/// treat either case as having no root.
		/// </summary>
		public async System.Threading.Tasks.Task<StorageFolder> GetRootFolderAsync()
		{
			if (Configurations.Default.AppGameFolderPath == null)
			{
				return null;
			}

			try
			{
				return await StorageFolder.GetFolderFromPathAsync(Configurations.Default.AppGameFolderPath);
			}
			catch (Exception)
			{
				return null;
			}
		}
		#endregion

		#region Protected Methods
		protected override void OnNavigatedFrom(NavigationEventArgs e)
		{
			// HardwareButtons.BackPressed is a static event, so the handler must be removed here;
			// otherwise a later back press would still call Dismiss on this page.
			HardwareButtons.BackPressed -= this.OnHardwareButtonsBackPressed;
		}

		protected async override void OnNavigatedTo(NavigationEventArgs e)
		{
			this.Arguments = e.Parameter as RomsPickerArguments;

			this._pivot.Title = Configurations.Default.Phone.SettingsPivotTitle;

			// Setup the back key functionality
			HardwareButtons.BackPressed += this.OnHardwareButtonsBackPressed;

			// Only a first visit starts again at the root; later visits return to the folder that
			// was open at the last Dismiss.
			if (PreviousFoldersStack != null)
			{
				this.FoldersStack = PreviousFoldersStack;
			}
			else
			{
				this.FoldersStack = new Stack<StorageFolder>();
				this.ResetBrowse();
			}
			// The pivot index is restored before UpdateAppBarButtons, because the Up button's
			// state depends on it.
			this._pivot.SelectedIndex = SelectedPivotIndex;
			this.UpdateAppBarButtons();

			await StatusBar.GetForCurrentView().ShowAsync();
		}

		private void OnHardwareButtonsBackPressed(object sender, BackPressedEventArgs e)
		{
			// Marking the press as handled stops the default back behaviour, so Dismiss alone does
			// the frame navigation.
			e.Handled = true;
			this.Dismiss(null);
		}
		#endregion

		#region Private Methods
		private void OnBrowseClick(object sender, RoutedEventArgs e)
		{
			FileOpenPicker openPicker = new FileOpenPicker();
			openPicker.CommitButtonText = "Play";
			openPicker.SettingsIdentifier = "appgamefolderpath";

			if (this.Arguments != null && this.Arguments.FileTypes != null)
			{
				foreach (string fileType in this.Arguments.FileTypes)
				{
					openPicker.FileTypeFilter.Add(fileType);
				}
			}

			// The app is suspended while the picker is open, and the chosen file comes back
			// through ContinueFileOpenPicker.
			openPicker.PickSingleFileAndContinue();
		}

		private void OnCancelClick(object sender, RoutedEventArgs e)
		{
			this.Dismiss(null);
		}

		private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
		{
			FolderPicker openPicker = new FolderPicker();
			openPicker.CommitButtonText = "Select";
			openPicker.PickFolderAndContinue();
		}

		private void OnUpClick(object sender, RoutedEventArgs e)
		{
			this.NavigateBack();
		}

		public void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs args)
		{
			StorageFile file = null;
			// A cancelled picker returns no files, so the page is dismissed with null.
			if (args.Files.Count > 0)
			{
				file = args.Files.First();
			}

			this.Dismiss(file);
		}

		public void Dismiss(StorageFile file)
		{
			RomsPickerData.Default.RomFile = file;
			// Enabled is set even when file is null, so a cancel is reported the same way as a
			// choice.
			RomsPickerData.Default.Enabled = true;

			SelectedPivotIndex = this._pivot.SelectedIndex;
			PreviousFoldersStack = FoldersStack;
			PreviousSelectedRomFile = file;

			// The guard stops GoBack from being called when there is no page to go back to.
			if (this.Frame.CanGoBack)
			{
				this.Frame.GoBack();
			}
		}

		private async void OnPivotItemRecentLoaded(object sender, RoutedEventArgs e)
		{
			await StatusBar.GetForCurrentView().ProgressIndicator.ShowAsync();
			this.UpdateRecentContent();
			await StatusBar.GetForCurrentView().ProgressIndicator.HideAsync();
		}

		private void OnPivotItemBrowseLoaded(object sender, RoutedEventArgs e)
		{
			this.UpdateBrowseContent();
		}
		#endregion

		#region Private Events
		private void OnPivotSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.UpdateAppBarButtons();
		}

		/// <summary>
		/// Walks the MRU entries in list order and resolves each token. It keeps only files whose
		/// extension matches Arguments.FileTypes, ignoring case, and stops at ten. Any entry that
		/// throws while resolving is skipped.
		/// </summary>
		private async System.Threading.Tasks.Task<StorageFile[]> GetRecentRomFiles()
		{
			StorageItemMostRecentlyUsedList recentFiles = StorageApplicationPermissions.MostRecentlyUsedList;

			AccessListEntryView entries = recentFiles.Entries;
			List<StorageFile> items = new List<StorageFile>();
			foreach (AccessListEntry entry in entries)
			{
				try
				{
					StorageFile file = await recentFiles.GetFileAsync(entry.Token);
					if (file != null)
					{
						if (this.Arguments.FileTypes.Any(t => t.Equals(file.FileType, StringComparison.OrdinalIgnoreCase)))
						{
							items.Add(file);
						}
					}

					if (items.Count == 10)
					{
						break;
					}
				}
				catch (Exception)
				{

				}
			}

			return items.ToArray();
		}

		private void OnListViewRecentSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this._listViewRecent.SelectedItem == null)
			{
				return;
			}

			StorageFile file = this._listViewRecent.SelectedItem as StorageFile;
			this.Dismiss(file);
		}

		private void OnListViewBrowseSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this._listViewBrowse.SelectedItem == null)
			{
				return;
			}

			// Choosing a folder opens it inside the page; any other item is passed to Dismiss as a
			// file.
			if (this._listViewBrowse.SelectedItem is StorageFolder)
			{
				StorageFolder folder = this._listViewBrowse.SelectedItem as StorageFolder;
				this.NavigateFolder(folder);
			}
			else
			{
				StorageFile file = this._listViewBrowse.SelectedItem as StorageFile;
				this.Dismiss(file);
			}
		}
		#endregion

		#region IFolderPickerContinuable Interface
		public void ContinueFolderPicker(FolderPickerContinuationEventArgs args)
		{
			if (args.Folder == null)
			{
				return;
			}

			// Adding the folder to the future access list keeps permission for it, so
			// GetRootFolderAsync can open it later by path.
			StorageApplicationPermissions.FutureAccessList.Add(args.Folder);

			Configurations.Default.AppGameFolderPath = args.Folder.Path;

			this.ResetBrowse();
			// Index 1 is the browse pivot, so the newly chosen root is shown at once.
			this._pivot.SelectedIndex = 1;
		}
		#endregion

		#region Private Methods
		private void NavigateFolder(StorageFolder folder)
		{
			this.FoldersStack.Push(folder);
			this.UpdateBrowseContent();
			this.UpdateAppBarButtons();
		}

		private void NavigateBack()
		{
			if (this.FoldersStack.Count == 0)
			{
				return;
			}
			// Popping can empty the stack, but the Up button is enabled only when more than one
			// folder is stacked.
			this.FoldersStack.Pop();
			this.UpdateBrowseContent();
			this.UpdateAppBarButtons();
		}

		private void UpdateAppBarButtons()
		{
			this._appBarButtonUp.Visibility = this._pivot.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
			// Up is usable only on the browse pivot and only when there is a parent folder to
			// return to.
			this._appBarButtonUp.IsEnabled = (this._pivot.SelectedIndex == 1 && this.FoldersStack.Count > 1);
		}

		/// <summary>
		/// This is async void, so callers go on before the root is pushed; the list is refreshed
		/// again once the root is opened.
		/// </summary>
		private async void ResetBrowse()
		{
			this.FoldersStack.Clear();
			StorageFolder rootFolder = await this.GetRootFolderAsync();
			if (rootFolder != null)
			{
				this.FoldersStack.Push(rootFolder);
			}
			this.UpdateBrowseContent();
		}

		private async void UpdateRecentContent()
		{
			StorageFile[] items = await this.GetRecentRomFiles();
			if (items.Length == 0)
			{
				// When no recent file matches, the list shows a single string item instead of
				// files.
				this._listViewRecent.ItemsSource = new string[] { "recent" };
			}
			else
			{
				this._listViewRecent.ItemsSource = items;
			}
		}

		private async void UpdateBrowseContent()
		{
			await StatusBar.GetForCurrentView().ProgressIndicator.ShowAsync();

			List<IStorageItem> items = new List<IStorageItem>();
			StorageFolder folder = this.CurrentFolder;
			if (folder == null)
			{
				this._listViewBrowse.ItemsSource = new string[] { "browse" };
				await StatusBar.GetForCurrentView().ProgressIndicator.HideAsync();
				return;
			}
			IReadOnlyList<StorageFolder> folders = await folder.GetFoldersAsync();
			IReadOnlyList<StorageFile> files = await folder.GetFilesAsync();

			// The saved file is cleared as soon as it is read, so only the first refresh after
			// returning scrolls to it and later folder changes do not.
			StorageFile previousSelectedFile = null;
			if (PreviousSelectedRomFile != null)
			{
				previousSelectedFile = PreviousSelectedRomFile;
				PreviousSelectedRomFile = null;
			}

			int previousSelectedIndex = -1;
			// Folders come first and matching files follow. With 2 folders, a match on the third
			// matching file gets index 4.
			items.AddRange(folders);
			foreach (StorageFile file in files)
			{
				if (this.Arguments.FileTypes.Any(t => t.Equals(file.FileType, StringComparison.OrdinalIgnoreCase)))
				{
					items.Add(file);

					if (previousSelectedIndex < 0)
					{
						// Only the first file whose path matches, ignoring case, is taken.
						if (previousSelectedFile != null && file.Path.Equals(previousSelectedFile.Path, StringComparison.OrdinalIgnoreCase))
						{
							previousSelectedIndex = items.Count - 1;
						}
					}
				}
			}

			if (items.Count == 0)
			{
				// A folder with no subfolders and no matching files shows a single empty-string
				// item.
				this._listViewBrowse.ItemsSource = new string[] { string.Empty };
			}
			else
			{
				this._listViewBrowse.ItemsSource = items;

				if (previousSelectedIndex >= 0)
				{
					_listViewBrowse.ScrollIntoView(items[previousSelectedIndex]);
				}
			}

			await StatusBar.GetForCurrentView().ProgressIndicator.HideAsync();
		}
		#endregion
	}
}
