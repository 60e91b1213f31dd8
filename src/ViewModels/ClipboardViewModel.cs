using PrisaTo.Common;
using PrisaTo.Models;
using PrisaTo.Module;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Clipboard = System.Windows.Clipboard;

namespace PrisaTo.ViewModels
{
    /// <summary>
    /// Represents a ViewModel for managing clipboard items.
    /// </summary>
    public partial class ClipboardViewModel : ObservableObject
    {
        /// <summary>
        /// Gets or sets a value indicating whether the clipboard operation is currently loading.
        /// When true, the UI should display a loading indicator and disable interactive elements.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading = false;

        public bool HasItems => Items?.Count > 0;

        /// <summary>
        /// Gets or sets the collection of clipboard items.
        /// An ObservableProperty that contains all clipboard entries, including both
        /// regular clipboard history and favorite items.
        /// </summary>
        [ObservableProperty]
        public ObservableCollection<ClipboardItemViewModel> _items = new();

        /// <summary>
        /// Gets or sets the currently selected clipboard item.
        /// When null, indicates no item is selected.
        /// </summary>
        [ObservableProperty]
        private ClipboardItemViewModel? _selectedItem = null;

        /// <summary>
        /// Gets or sets the last clipboard item that was saved.
        /// This is used to track the most recently captured clipboard content.
        /// </summary>
        private ClipboardItemViewModel? _lastSavedClipboard = null;

        /// <summary>
        /// Gets or sets a value indicating whether a copy operation is currently in progress.
        /// This property is used to track the state of clipboard copy operations and can be
        /// observed to update the UI or disable certain actions while copying is ongoing.
        /// </summary>
        [ObservableProperty]
        private bool _isCopyInProgress = false;

        /// <summary>
        /// Gets or sets the message to be displayed in the notification.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private string _notificationMessage = "";

        /// <summary>
        /// Gets or sets a value indicating whether the notification is visible.
        /// </summary>
        [ObservableProperty]
        private bool _isNotificationVisible = false;

        /// <summary>
        /// Token source used to cancel loading of favorite items.
        /// </summary>
        private CancellationTokenSource _loadCts = new CancellationTokenSource();

        /// <summary>
        /// Token source for managing the cancellation of toast notifications.
        /// </summary>
        private CancellationTokenSource? _toastCts;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClipboardViewModel"/> class.
        /// </summary>
        /// <remarks>
        /// The constructor subscribes to clipboard change events and starts loading favorite
        /// items from disk. The clipboard is not read immediately in the constructor; clipboard
        /// reading is handled through clipboard change events.
        /// </remarks>
        public ClipboardViewModel()
        {
            if (Items == null)
            {
                Items = new ObservableCollection<ClipboardItemViewModel>();
            }
            // HasItems is computed, so it needs an explicit change notification whenever the
            // collection changes.
            Items.CollectionChanged += (s, e) => OnPropertyChanged(nameof(HasItems));
            ClipboardService.ClipboardChanged += (_, _) => OnClipboardChanged();
            _selectedItem = null;
            _lastSavedClipboard = null;

            // Loading starts without being awaited. LoadFavoritesAsync catches its own exceptions,
            // so none go unobserved.
            _ = LoadFavoritesAsync(_loadCts.Token);
        }

        public async Task LoadFavoritesAsync(CancellationToken cancellationToken)
        {
            IsLoading = true;
            try
            {
                var favoriteFolder = PathHelper.GetFavoriteDirectory();
                if (!Directory.Exists(favoriteFolder))
                    return;

                // File listing runs on the thread pool. Each file is then loaded and added back on
                // the calling context.
                var files = await Task.Run(() => Util.GetFavoriteFiles(favoriteFolder), cancellationToken);

                foreach (var file in files)
                {
                    // Cancellation is checked between files. A file already being read finishes
                    // first.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var item = await LoadFavoriteItemAsync(file, cancellationToken);
                    if (item is not null)
                        Items?.Add(item);
                    // Yielding after each add lets the UI render favorites one by one instead of
                    // freezing until all are loaded.
                    await Task.Yield();
                }

                // This counts files found, not items loaded. Skipped or mismatched files are still
                // included.
                Logger.LogInformation($"Loaded {files.Count} favorites (async)");
            }
            catch (OperationCanceledException)
            {
                Logger.LogInformation("Favorites loading canceled.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to load favorites async: {ex.Message}", ex);
            }
            finally
            {
                IsLoading = false;
                // The token source is disposed here and never recreated. CancelFavoritesLoading
                // therefore has to tolerate ObjectDisposedException.
                _loadCts?.Dispose();
            }
        }

        private async Task<ClipboardItemViewModel?> LoadFavoriteItemAsync(FileInfo file, CancellationToken token)
        {
            try
            {
                var parsed = PathHelper.ParseCacheFileName(file.Name);
                Logger.LogDebug($"Loading favorite item from file: {file.Name}, Hash: {parsed.Hash}, Date: {parsed.Date}");

                ClipboardData? item = null;
                if (token.IsCancellationRequested)
                    return null;

                if (file.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    item = await LoadTextFavoriteAsync(file, parsed.Hash);
                }
                else if (file.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
                {
                    item = await LoadImageFavoriteAsync(file, parsed.Hash);
                }

                if (item is not null)
                    return new ClipboardItemViewModel(item);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to load favorite item from {file.Name}: {ex.Message}", ex);
            }

            return null;
        }

        private async Task<ClipboardData?> LoadTextFavoriteAsync(FileInfo file, string expectedHash, int maxLength = 500)
        {
            try
            {
                var fullText = await File.ReadAllTextAsync(file.FullName);

                // Hash keeps the raw hash, not the file-name-safe form. This matches how new items
                // are hashed during capture.
                var actualHash = PathHelper.GetTextHash(fullText);
                var base64Hash = PathHelper.ToFileNameSafeBase64Hash(actualHash);

                // A file whose content does not hash to the value in its name is skipped. Renamed
                // or edited files do not load.
                if (!string.Equals(base64Hash, expectedHash, StringComparison.Ordinal))
                {
                    Logger.LogWarning($"Text hash mismatch for {file.Name}: expected[{expectedHash}] vs actual[{base64Hash}]");
                    return null;
                }

                // Only the first maxLength characters (500 by default) are kept for display.
                // Copying rereads the full text from FilePath.
                var displayText = fullText.Length <= maxLength
                    ? fullText
                    : fullText.Substring(0, maxLength);

                return new ClipboardData
                {
                    ClipboardType = ClipboardData.Type.Text,
                    Text = displayText,
                    Hash = actualHash,
                    FilePath = file.FullName,
                    Timestamp = file.LastWriteTime,
                    IsFavorite = true,
                };
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to load text favorite {file.Name}: {ex.Message}", ex);
                return null;
            }
        }

        private async Task<ClipboardData?> LoadImageFavoriteAsync(FileInfo file, string expectedHash, int maxWidth = 256)
        {
            try
            {
                if (!File.Exists(file.FullName))
                {
                    Logger.LogWarning($"Image file does not exist: {file.FullName}");
                    return null;
                }

                var bytes = await File.ReadAllBytesAsync(file.FullName);
                using var ms = new MemoryStream(bytes);
                var bitmap = ImageHelper.CreateBitmapImage(ms);
                if (bitmap == null) return null;

                // The hash comes from decoded pixels, not file bytes, so it matches the hash taken
                // from a live clipboard image.
                var actualHash = ImageHelper.GetPixelHash(bitmap);
                var base64Hash = PathHelper.ToFileNameSafeBase64Hash(actualHash);

                if (!string.Equals(base64Hash, expectedHash, StringComparison.Ordinal))
                {
                    Logger.LogWarning($"Image hash mismatch for {file.Name}: expected[{expectedHash}] vs actual[{base64Hash}]");
                    return null;
                }


                // Only a 128-pixel thumbnail is kept in memory. Copying reloads the full image
                // from FilePath.
                var thumbnail = ImageHelper.ConvertBitmapSourceToThumbnail(bitmap, 128);

                return new ClipboardData
                {
                    ClipboardType = ClipboardData.Type.Image,
                    FilePath = file.FullName,
                    Thumbnail = thumbnail,
                    Hash = actualHash,
                    Timestamp = file.LastWriteTime,
                    IsFavorite = true,
                };
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to load image favorite {file.Name}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the content of the specified clipboard item.
        /// </summary>
        [RelayCommand]
        private void CopyItem(ClipboardItemViewModel? item)
        {
            // This guard drops a second copy request while the first is still running.
            if (IsCopyInProgress) return;
            if (item is null) return;

            // 클립보드 복사 활성화
            IsCopyInProgress = true;
            try
            {
                SetClipboardData(item.ClipboardData);
            }
            catch (Exception ex)
            {
                Logger.LogError($"CopyItem failed: {ex.Message}");
            }
            finally
            {
                // 투명창 포커스이벤트 우회복사
                Application.Current.Dispatcher.Invoke(() =>
                {
                    IsCopyInProgress = false;
                });
            }
        }

        /// <summary>
        /// Deletes the specified clipboard item from the collection.
        /// If the item to be deleted is the currently selected item, 
        /// the selection is updated to the next available item.
        /// </summary>
        [RelayCommand]
        private void DeleteItem(ClipboardItemViewModel? item)
        {
            if (item is null || Items is null || Items.Count == 0)
                return;

            int index = Items.IndexOf(item);
            if (index < 0)
                return;

            // Remove the item from the collection and delete it from storage.
            RemoveItemAndDeleteFile(item.ClipboardData);
            if (Items.Count == 0)
            {
                SelectedItem = null;
            }
            else
            {
                // After removal, the same index points at the next item. When the last item was
                // removed, it is clamped to the new end.
                if (index >= Items.Count)
                    index = Items.Count - 1;
                SelectedItem = Items[index];
            }
            _lastSavedClipboard = SelectedItem;
        }

        /// <summary>
        /// Clears all clipboard items from the collection.
        /// </summary>
        [RelayCommand]
        private void ClearClipboard()
        {
            if (Items is null)
                return;

            // The loop runs over a snapshot because RemoveItemAndDeleteFile removes from Items
            // during the iteration.
            foreach (var item in Items.ToList())
                RemoveItemAndDeleteFile(item.ClipboardData);

            Items.Clear();
            SelectedItem = null;
            _lastSavedClipboard = null;
        }

        /// <summary>
        /// Updates the selection state of the specified clipboard item and moves it to the top of the list,
        /// or of the non-favorites when it is not a favorite.
        /// </summary>
        [RelayCommand]
        private void SelectItem(ClipboardItemViewModel? item)
        {
            // Contains is false for null, so a null item leaves the list unchanged.
            if (Items is not null && Items.Contains(item))
            {
                Items.Remove(item);
                Items.Insert(item!.IsFavorite ? 0 : Items.TakeWhile(i => i.IsFavorite).Count(), item);
            }
        }

        /// <summary>
        /// Toggles the favorite state of the specified clipboard item.
        /// </summary>
        [RelayCommand]
        private void ToggleFavorite(ClipboardItemViewModel? item)
        {
            if (item is null || Items is null)
                return;

            if (item.IsFavorite == true)
            {
                // This count already includes the item just switched on. Going over FavoritesCount
                // reverts the flag and leaves the list and file untouched.
                if (Items.Count(i => i.IsFavorite) > AppConfig.Instance.FavoritesCount)
                {
                    item.IsFavorite = false;
                    ShowNotification(Properties.Resources.ClipboardFavoriteOverMsg);
                    return;
                }
            }

            // An item not found in Items is ignored after its flag has already changed. In that
            // case no file is moved.
            int oldIndex = Items.IndexOf(item);
            if (oldIndex < 0)
            {
                return;
            }
            Items.RemoveAt(oldIndex);

            if (item.IsFavorite)
            {
                Items.Insert(0, item);

                // After pinning, the newest non-favorite becomes the last saved entry, or none if
                // every item is a favorite.
                var nonFavorites = Items.Where(i => !i.IsFavorite).ToList();
                if (nonFavorites.Count > 0)
                {
                    _lastSavedClipboard = nonFavorites[0];
                }
                else
                {
                    _lastSavedClipboard = null;
                }
            }
            else
            {
                var nonFavorites = Items.Where(i => !i.IsFavorite).ToList();
                // A restored non-favorite goes back in by timestamp, newest first. For example,
                // among non-favorites stamped 10:05, 10:03 and 10:01, an item from 10:02 lands
                // after two of them, at favoriteCount + 2.
                int newNonFavoriteIndex = nonFavorites.TakeWhile(i => i.ClipboardData.Timestamp > item.ClipboardData.Timestamp).Count();

                int favoriteCount = Items.Count(i => i.IsFavorite);
                int insertIndex = favoriteCount + newNonFavoriteIndex;
                Items.Insert(insertIndex, item);
            }
            // The file moves between the favorites folder and the cache folder to match the new
            // state.
            UpdateFavoriteFile(item.ClipboardData);
        }

        private string GetFullTextFromFile(ClipboardData item)
        {
            try
            {
                if (string.IsNullOrEmpty(item.FilePath) || !File.Exists(item.FilePath))
                {
                    Logger.LogWarning($"Text file path is null or file does not exist: {item.FilePath}");
                    // If the file is missing or unreadable, the truncated display text is returned
                    // instead.
                    return item.Text ?? string.Empty;
                }
                return File.ReadAllText(item.FilePath);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to read full text from file: {ex.Message}");
                return item.Text ?? string.Empty;
            }
        }

        public void ExecuteClipboardItemAction(ClipboardData? data)
        {
            try
            {
                if (data is null)
                    return;
                if (Items == null)
                    return;

                // Items are matched by reference to the ClipboardData instance, not by hash.
                var selectedItem = Items.FirstOrDefault(i => i.ClipboardData == data);
                if (selectedItem == null)
                    return;

                SelectedItem = selectedItem;

                // Hide the main window before pasting to the previously active app
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    // The window is hidden first so that focus returns to the previously active
                    // app, which then receives the paste keystroke.
                    mainWindow.Hide();
                }

                SetClipboardData(data);
                // The pause gives the clipboard time to settle before the paste keys are sent. It
                // blocks the calling thread.
                Thread.Sleep(100); // Allow clipboard to propagate

                // Simulate the paste key into the previously active app
                PasteHelper.SendPasteHotKey();

                ALSTSModule.Instance?.ExecuteAction("clip_beta_02");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to execute clipboard item action: {ex.Message}", ex);
                // The failure notification is queued to the UI thread because this path may run
                // from elsewhere.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShowNotification(Properties.Resources.ClipboardCopyFailedMessage);
                });
            }
        }

        public void SetClipboardData(ClipboardData? item)
        {
            if (item is null)
                return;

            bool success = false;

            // Retry logic to mitigate - Error HRESULT E_FAIL has been returned from a call to a COM component
            // ref : https://github.com/GreenshotPlugin/Greenshot/blob/master/GreenshotPlugin/Core/ClipboardHelper.cs#L653 
            for (int retry = 1; retry <= 5; retry++)
            {
                try
                {
                    // 1) Text
                    // Empty the text is not allowed. SetText < Image
                    if (item.IsText)
                    {
                        if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                        {
                            var fullText = GetFullTextFromFile(item);
                            if (!string.IsNullOrEmpty(fullText))
                            {
                                // Empty text is never set. This also covers a text file that has
                                // become empty.
                                Clipboard.SetText(fullText);
                                success = true;
                            }
                        }
                    }
                    // 2) Image
                    else if (item.ClipboardType == ClipboardData.Type.Image)
                    {
                        // Memory bitmap has problems
                        // It does not allow copying, and it does not support clipboards
                        if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                        {
                            // SetDataObject with copy set to true places the data on the system
                            // clipboard, so disposing the bitmap at the end of this scope leaves
                            // the copied data in place.
                            using var bmp = System.Drawing.Image.FromFile(item.FilePath);
                            Clipboard.SetDataObject(bmp, true);
                            success = true;
                        }
                        else
                        {
                            Logger.LogWarning("Image file path is null or file does not exist.");
                        }
                    }

                    // A pass that throws nothing ends the loop even when success is still false,
                    // for example when the file is missing. That case shows the failure
                    // notification.
                    break;
                }
                catch (COMException comEx)
                {
                    Logger.LogWarning($"Clipboard set failed (attempt {retry}): {comEx.Message}");
                    if (retry == 5)
                    {
                        Logger.LogError("Clipboard set failed after multiple retries.");
                    }
                    else
                    {
                        Thread.Sleep(50); // 잠시 대기 후 재시도
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Unexpected error setting clipboard: {ex.Message}");
                    break;
                }
            }
            if (success)
            {
                ShowNotification(Properties.Resources.ClipboardCopiedMessage);
            }
            else
            {
                ShowNotification(Properties.Resources.ClipboardCopyFailedMessage);
            }
        }

        /// <summary>
        /// Checks for duplicate clipboard data based on the provided hash and clipboard type.
        /// If a duplicate is found, it updates the timestamp and moves the item to the top of the collection.
        /// </summary>
        /// <param name="hash">The hash of the clipboard item to check for duplicates.</param>
        /// <param name="clipboardType">The type of clipboard data (text or image).</param>
        /// <returns>True if a duplicate was found and handled; false otherwise.</returns>
        private bool HandleDuplicateData(string hash, ClipboardData.Type clipboardType)
        {
            // Only non-favorites are matched. Copying text equal to a favorite's content creates a
            // separate history entry instead of touching the favorite.
            var existingItem = Items?.FirstOrDefault(i =>
                !i.IsFavorite &&
                i.ClipboardData.Hash == hash);

            if (existingItem == null)
                return false;

            if (!existingItem.IsFavorite)
            {
                // A duplicate is refreshed in place rather than re-added. That is why
                // AddClipboardText and AddClipboardImage return false for it.
                MoveItemToTopWithAllTimeUpdates(existingItem.ClipboardData);
            }
         
            return true;
        }

        /// <summary>
        /// Updates the last write time of the file associated with the specified clipboard item
        /// to match the item's timestamp. If the file path is invalid or the file does not exist,
        /// no action is taken. Any exceptions during the update process are logged as warnings.
        /// </summary>
        /// <param name="item">The clipboard item whose file timestamp needs to be updated. 
        /// The item's FilePath and Timestamp properties are used for the update.</param>
        private void UpdateFileTimestamp(ClipboardData item)
        {
            try
            {
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                {
                    File.SetLastWriteTime(item.FilePath, item.Timestamp);
                    File.SetLastAccessTime(item.FilePath, item.Timestamp);
                    Logger.LogDebug($"Updated file timestamp: {item.FilePath}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Failed to update file timestamp: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates the file name timestamp for the specified clipboard item.
        /// Renames the file on disk to reflect the new timestamp, and updates the item's FilePath accordingly.
        /// </summary>
        /// <param name="item">The clipboard item whose file name timestamp needs to be updated.</param>
        private void UpdateFileNameTimestamp(ClipboardData item)
        {
            try
            {
                if (item == null) return;
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                {
                    if (!string.IsNullOrEmpty(item.Hash))
                    {
                        var directory = Path.GetDirectoryName(item.FilePath);
                        if (directory == null) return;
                        var hash = PathHelper.ToFileNameSafeBase64Hash(item.Hash);
                        // The file name encodes the hash and the timestamp, so a refreshed
                        // timestamp needs a rename. The favorites loader parses the hash back out
                        // of the name.
                        var newFileName = PathHelper.GenerateCachePath(hash, item.Timestamp, Path.GetExtension(item.FilePath));
                        var newPath = Path.Combine(directory, newFileName);

                        // The file is moved only when the name actually changes. If the move
                        // throws, FilePath keeps its old value.
                        if (newPath != item.FilePath)
                        {
                            File.Move(item.FilePath, newPath);
                            item.FilePath = newPath;
                            Logger.LogDebug($"Updated filename timestamp: {item.FilePath} -> {newPath}");
                        }
                    }
                    else
                    {
                        Logger.LogWarning($"Cannot update filename timestamp: Hash is null or empty.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Failed to update filename timestamp: {ex.Message}");
            }
        }

        /// <summary>
        /// Moves the specified clipboard item to the top of the non-favorite items in the collection.
        /// Updates the item's timestamp and file timestamp accordingly.
        /// Removes any duplicate items with the same hash, except the top one.
        /// </summary>
        /// <param name="item">The clipboard item to move to the top.</param>
        private void MoveItemToTopWithAllTimeUpdates(ClipboardData item)
        {
            if (Items == null || item == null)
                return;

            try
            {
                // 1) Check whether the hash item to move to top exists.
                var sameHashItems = Items
                    .Where(i => !i.IsFavorite && i.ClipboardData.Hash == item.Hash)
                    .ToList();

                if (sameHashItems.Count == 0)
                {
                    // No item found in the collection.
                    return;
                }

                // 2) item to move to top -> The item with the earliest timestamp
                var itemToMoveToTop = sameHashItems
                      .OrderBy(i => i.ClipboardData.Timestamp)
                      .First();

                // 3) Timestamp Update
                itemToMoveToTop.ClipboardData.Timestamp = DateTime.Now;
                // The file times are updated before the rename, so both the file metadata and the
                // file name carry the new timestamp.
                UpdateFileTimestamp(itemToMoveToTop.ClipboardData);
                UpdateFileNameTimestamp(itemToMoveToTop.ClipboardData);

                // 4) Move the item to the top of the non-favorite items by timestamp order.
                Items.Remove(itemToMoveToTop);

                // The moved item is removed before the leading favorites are counted, so its own
                // position cannot shift the index.
                int favoriteCount = Items.TakeWhile(i => i.IsFavorite).Count();
                Items.Insert(favoriteCount, itemToMoveToTop);

                // 5) Remove other items with the same hash (all except itemToMoveTop)
                foreach (var dup in sameHashItems)
                {
                    if (dup != itemToMoveToTop)
                    {
                        RemoveItemAndDeleteFile(dup.ClipboardData);
                    }
                }

                _lastSavedClipboard = itemToMoveToTop;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to move item to top: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a new text item to the clipboard collection if it does not already exist.
        /// Creates a new ClipboardData object and converts it to a ClipboardItemViewModel.
        /// </summary>
        /// <param name="text">Clipboard text to be added</param>
        /// <returns>True if the item was successfully added; false if a duplicate exists or an error occurs</returns>
        private bool AddClipboardText(string text)
        {
            try
            {
                var hash = PathHelper.GetTextHash(text);

                // duplicate data
                if (HandleDuplicateData(hash, ClipboardData.Type.Text))
                    return false;

                ClipboardData? newItem = ClipboardData.CreateText(text, hash);
                if (newItem == null)
                    return false;


                // new data : Add clipboard items to views.
                InsertItemAfterFavorites(newItem);

                if (Items != null)
                    _lastSavedClipboard = Items.FirstOrDefault(i => i.ClipboardData == newItem);

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to process clipboard text: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds a clipboard image to the clipboard history if it is not a duplicate.
        /// Creates a new <see cref="ClipboardData"/> instance from the provided image and hash,
        /// checks for duplicates, and adds the new item to the clipboard collection if unique.
        /// Updates the last saved clipboard image if a new image is added.
        /// </summary>
        /// <param name="image">The <see cref="BitmapSource"/> representing the clipboard image to add.</param>
        /// <returns>True if the image was added to the clipboard history; otherwise, false.</returns>
        private bool AddClipboardImage(BitmapSource image)
        {
            try
            {
                var hash = ImageHelper.GetPixelHash(image);

                // duplicate data
                if (HandleDuplicateData(hash, ClipboardData.Type.Image))
                    return false;

                ClipboardData? newItem = ClipboardData.CreateImage(image, hash);
                if (newItem == null)
                    return false;

                // new data 
                InsertItemAfterFavorites(newItem);
                if (Items != null)
                    _lastSavedClipboard = Items.FirstOrDefault(i => i.ClipboardData == newItem);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to process clipboard image: {ex.Message}");
                return false;
            }
        }

        private void InsertItemAfterFavorites(ClipboardData item)
        {
            if (Items == null)
                return;

            // Create clipboard items to views.
            var vm = new ClipboardItemViewModel(item);
            // The insert position is the count of leading favorites. This relies on favorites
            // always forming an unbroken block at the start of Items.
            var insertIndex = Items.TakeWhile(i => i.IsFavorite).Count();

            // The insert is marshalled to the UI thread because Items is bound to the view. The
            // count and trim that follow read Items on the calling thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Items.Insert(insertIndex, vm);
            });


            // The limit for non-favorites is the history size minus the favorites. For example,
            // HistoryCount 20 with 3 favorites allows 17 non-favorites. Each insert removes at
            // most one entry.
            var maxCacheCount = AppConfig.Instance.HistoryCount - Items.Count(i => i.IsFavorite);
            int nonFavoriteCount = Items.Count(i => !i.IsFavorite);

            if (nonFavoriteCount > maxCacheCount)
            {
                // Exclude current additions
                var oldestNonFav = Items.LastOrDefault(i => !i.IsFavorite);

                if (oldestNonFav != null)
                {
                    RemoveItemAndDeleteFile(oldestNonFav.ClipboardData);
                }
            }
        }

        /// <summary>
        /// Removes the specified clipboard item from the list and deletes its associated file if it exists.
        /// </summary>
        /// <param name="item">The clipboard item to remove and delete.</param>
        public void RemoveItemAndDeleteFile(ClipboardData? item)
        {
            if (item is null) return;
            // A file that cannot be deleted is only logged. The item is still removed from the
            // list.
            if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
            {
                try
                {
                    File.Delete(item.FilePath);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"File delete fail: {ex.Message}");
                }
            }

            if (Items != null)
            {
                // Matching is by reference, so a different ClipboardData with equal content is not
                // removed.
                var targetItem = Items.FirstOrDefault(i => i.ClipboardData == item);
                if (targetItem != null)
                {
                    Items.Remove(targetItem);
                }
            }
        }

        private void UpdateFavoriteFile(ClipboardData? item)
        {
            if (item is null || Items is null) return;

            string favoriteFolder = PathHelper.GetFavoriteDirectory(true);

            if (!Directory.Exists(favoriteFolder))
                return;

            // A null FilePath is treated as empty so the existence check below can skip the move.
            string existingPath = item.FilePath ?? "";
            string movedPath = string.Empty;
            if (!string.IsNullOrEmpty(existingPath) && File.Exists(existingPath))
            {
                if (item.IsFavorite)
                {
                    movedPath = PathHelper.GetFavoriteDirectory();

                }
                else
                {
                    movedPath = PathHelper.GetCacheFolder();
                }
                movedPath = Path.Combine(movedPath, Path.GetFileName(existingPath));
                // Passing overwrite as true replaces a file of the same name in the target folder,
                // since names are built from hash and timestamp.
                File.Move(existingPath, movedPath, true);
            }
            // When the source file is missing, FilePath becomes empty. Later copies of a text item
            // then fail, because SetClipboardData needs an existing file.
            item.FilePath = movedPath;
        }

        private void UpdateLastRunDate()
        {
            // Daily first run notification
            string today = DateTime.Now.ToString("yyyyMMdd");
            // The yyyyMMdd form makes an ordinal string comparison match date order, so "less than
            // today" means the balloon was last shown on an earlier day.
            if (string.IsNullOrEmpty(AppConfig.Instance.GetLastTrayBalloonDate()) || String.Compare(AppConfig.Instance.GetLastTrayBalloonDate(), today) < 0)
            {
                if (Application.Current.MainWindow != null)
                {
                    AppConfig.TrayIconViewModel.ShowBalloonTip(Properties.Resources.TrayBalloonTitle, string.Format(Properties.Resources.TrayBalloonContent, AppConfig.Instance.SettingsHotkeys.FirstOrDefault(x => x.RegistryKey == "ShowPopupHotkey")?.Hotkey));
                }

                // The date is stored even when no main window exists, so the balloon is skipped
                // for the rest of that day.
                AppConfig.Instance.SetLastTrayBalloonDate(today);
            }
        }

        public void CancelFavoritesLoading()
        {
            try
            {
                // Cancel can race with the dispose at the end of loading. The empty catch covers
                // that case.
                if (_loadCts is not null && !_loadCts.IsCancellationRequested)
                    _loadCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void OnClipboardChanged()
        {
            // One cycle where the results will be reflected regardless of any one format is successful.

            bool success = false;

            // Clipboard reads can throw COMException while another process holds the clipboard.
            // Those are retried up to 5 times, 50 ms apart, so the worst case adds about 200 ms of
            // sleep. Any other exception ends the loop at once.
            for (int retry = 1; retry <= 5; retry++)
            {
                try
                {
                    // Text is checked before image. When the clipboard holds both, only the text
                    // is captured.
                    if (Clipboard.ContainsText())
                    {
                        string text = Clipboard.GetText();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            if (AddClipboardText(text))
                                success = true;
                        }
                    }
                    else if (Clipboard.ContainsImage())
                    {
                        BitmapSource image = Clipboard.GetImage();
                        if (image is not null)
                        {
                            if (AddClipboardImage(image))
                                success = true;
                        }
                    }

                    // One pass that throws nothing ends the loop, even if nothing was added.
                    // Duplicates and blank text do not trigger a retry.
                    break;
                }
                catch (COMException comEx)
                {
                    Logger.LogWarning($"Clipboard access failed (attempt {retry}): {comEx.Message}");
                    if (retry == 5)
                    {
                        Logger.LogError("Clipboard access failed after multiple retries.");
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Unexpected error reading clipboard: {ex.Message}");
                    break;
                }
            }

            // The daily tray balloon is considered only when a new entry was added. A duplicate
            // that was just moved to the top does not count.
            if(success)
                UpdateLastRunDate();
        }

        /// <summary>
        /// Displays a temporary notification message in the UI.
        /// </summary>
        public async void ShowNotification(string message)
        {
            // Cancelling the previous token cuts short the 1.5 second wait of any notification
            // still on screen, so only the newest message controls the timing.
            _toastCts?.Cancel();
            _toastCts = new CancellationTokenSource();

            NotificationMessage = message;

            // If a toast is already showing, visibility goes false, then true after 50 ms. This
            // raises a fresh change so the UI shows the new message instead of treating it as
            // unchanged.
            if (IsNotificationVisible) 
            {
                IsNotificationVisible = false;
                await Task.Delay(50);
            }

            IsNotificationVisible = true;

            try
            {
                // The wait ends early when a newer notification cancels this token. The
                // TaskCanceledException is swallowed so the method still reaches the hide step.
                await Task.Delay(TimeSpan.FromSeconds(1.5), _toastCts.Token);
            }
            catch (TaskCanceledException) { }

            IsNotificationVisible = false;
        }
    }
}
