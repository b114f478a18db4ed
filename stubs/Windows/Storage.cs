// Stand-in for the phone's Windows Runtime storage (Windows.Storage, .Streams, .AccessCache,
// .FileProperties, .Pickers) and activation arguments: files and folders are real ones; the app's
// local folder is the directory named by PHONE_LOCAL_FOLDER, and its settings and access lists are
// kept in it so that they survive a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }
    public enum NameCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2 }
    public enum FileAccessMode { Read = 0, ReadWrite = 1 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public interface IStorageFile : IStorageItem
    {
        string FileType { get; }
        Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode);
    }

    public interface IStorageFolder : IStorageItem { }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = global::System.IO.Path.GetFullPath(path); }
        public string Path { get; }
        public string Name => global::System.IO.Path.GetFileName(Path);
        public string FileType => global::System.IO.Path.GetExtension(Path);

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
            return Task.FromResult(new StorageFile(path));
        }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            var stream = accessMode == FileAccessMode.Read
                ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            return Task.FromResult<IRandomAccessStream>(new RandomAccessStream(stream));
        }

        /// <summary>
        /// GenerateUniqueName is not honoured here. File.Copy throws IOException when the target
        /// exists unless ReplaceExisting is chosen. The platform instead picks a new name, such as
        /// "name (2).ext", for GenerateUniqueName.
        /// </summary>
        public Task<StorageFile> CopyAsync(IStorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            var target = global::System.IO.Path.Combine(destinationFolder.Path, desiredNewName);
            File.Copy(Path, target, option == NameCollisionOption.ReplaceExisting);
            return Task.FromResult(new StorageFile(target));
        }

        public Task DeleteAsync()
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only Size is filled in here, while the platform's BasicProperties also gives
        /// DateModified and ItemDate.
        /// </summary>
        public Task<FileProperties.BasicProperties> GetBasicPropertiesAsync()
        {
            return Task.FromResult(new FileProperties.BasicProperties((ulong)new FileInfo(Path).Length));
        }
    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal StorageFolder(string path) { Path = global::System.IO.Path.GetFullPath(path); }
        public string Path { get; }
        public string Name => global::System.IO.Path.GetFileName(Path.TrimEnd(global::System.IO.Path.DirectorySeparatorChar));

        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            if (!Directory.Exists(path)) throw new FileNotFoundException("The system cannot find the folder specified.", path);
            return Task.FromResult(new StorageFolder(path));
        }

        /// <summary>
        /// With GenerateUniqueName an existing folder is simply opened, as with OpenIfExists. The
        /// platform would create a folder under a new unique name instead.
        /// </summary>
        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            var path = global::System.IO.Path.Combine(Path, desiredName);
            if (Directory.Exists(path) && options == CreationCollisionOption.FailIfExists) throw new IOException("Cannot create a file when that file already exists.");
            if (Directory.Exists(path) && options == CreationCollisionOption.ReplaceExisting) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return Task.FromResult(new StorageFolder(path));
        }

        /// <summary>
        /// With GenerateUniqueName an existing file is returned untouched, as with OpenIfExists.
        /// The platform would create a new file under a unique name.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            var path = global::System.IO.Path.Combine(Path, desiredName);
            if (File.Exists(path) && options == CreationCollisionOption.FailIfExists) throw new IOException("Cannot create a file when that file already exists.");
            if (!File.Exists(path) || options == CreationCollisionOption.ReplaceExisting) File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult(new StorageFile(path));
        }

        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            return Task.FromResult<IReadOnlyList<StorageFolder>>(Directory.GetDirectories(Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(p => new StorageFolder(p)).ToList());
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return Task.FromResult<IReadOnlyList<StorageFile>>(Directory.GetFiles(Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(p => new StorageFile(p)).ToList());
        }
    }

    public sealed class ApplicationData
    {
        private static ApplicationData _current;
        public static ApplicationData Current => _current ?? (_current = new ApplicationData());

        private ApplicationData()
        {
            var path = Environment.GetEnvironmentVariable("PHONE_LOCAL_FOLDER");
            if (string.IsNullOrEmpty(path))
                path = global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "phone", AppDomain.CurrentDomain.FriendlyName, "LocalState");
            Directory.CreateDirectory(path);
            LocalFolder = new StorageFolder(path);
            // The settings file lies inside LocalFolder, as do the access-list files. So
            // GetFilesAsync on the local folder lists these dot-files, which the platform keeps
            // out of the app's folder.
            LocalSettings = new ApplicationDataContainer(new SettingsValues(global::System.IO.Path.Combine(path, ".settings.json")));
        }

        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values) { Values = values; }
        public IPropertySet Values { get; }
    }

    /// <summary>Settings written through to a file with each value's type; a missing key reads as null.</summary>
    internal sealed class SettingsValues : Dictionary<string, object>, IPropertySet, IDictionary<string, object>
    {
        private readonly string _file;

        public SettingsValues(string file)
        {
            _file = file;
            if (!File.Exists(file)) return;
            foreach (var item in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)))
                base[item.Key] = Convert.ChangeType(item.Value[1], Type.GetType(item.Value[0]), CultureInfo.InvariantCulture);
        }

        object IDictionary<string, object>.this[string key]
        {
            get { lock (this) return TryGetValue(key, out var value) ? value : null; }
            set { lock (this) { if (value == null) Remove(key); else base[key] = value; Persist(); } }
        }

        bool IDictionary<string, object>.Remove(string key)
        {
            lock (this) { var removed = Remove(key); Persist(); return removed; }
        }

        private void Persist()
        {
            var data = this.ToDictionary(p => p.Key, p => new[] { p.Value.GetType().FullName, Convert.ToString(p.Value, CultureInfo.InvariantCulture) });
            File.WriteAllText(_file, JsonSerializer.Serialize(data));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size) { Size = size; }
        public ulong Size { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    /// <summary>A buffer over a byte array, shared with whoever made it from that array.</summary>
    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Data;
        public Buffer(uint capacity) { Data = new byte[capacity]; }
        internal Buffer(byte[] data) { Data = data; Length = (uint)data.Length; }
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }

    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; }
        IInputStream GetInputStreamAt(ulong position);
        Task<uint> WriteAsync(IBuffer buffer);
        Task<bool> FlushAsync();
    }

    internal sealed class RandomAccessStream : IRandomAccessStream
    {
        internal readonly Stream Stream;
        public RandomAccessStream(Stream stream) { Stream = stream; }
        public ulong Size => (ulong)Stream.Length;
        /// <summary>
        /// This returns this same object rather than a separate input stream, so disposing the
        /// input stream also disposes the file stream. On the platform, disposing the input stream
        /// leaves the random-access stream usable.
        /// </summary>
        public IInputStream GetInputStreamAt(ulong position) { Stream.Position = (long)position; return this; }
        public Task<uint> WriteAsync(IBuffer buffer) { Stream.Write(((Buffer)buffer).Data, 0, (int)buffer.Length); return Task.FromResult(buffer.Length); }
        public Task<bool> FlushAsync() { Stream.Flush(); return Task.FromResult(true); }
        public void Dispose() { Stream.Dispose(); }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly Stream _stream;
        private byte[] _loaded = new byte[0];
        public DataReader(IInputStream inputStream) { _stream = ((RandomAccessStream)inputStream).Stream; }

        public Task<uint> LoadAsync(uint count)
        {
            var data = new byte[count];
            int read = 0, n;
            while (read < count && (n = _stream.Read(data, read, (int)count - read)) > 0) read += n;
            _loaded = _loaded.Concat(data.Take(read)).ToArray();
            return Task.FromResult((uint)read);
        }

        public IBuffer ReadBuffer(uint length)
        {
            if (length > _loaded.Length) throw new InvalidOperationException("The operation attempted to access data outside the valid range");
            var result = new Buffer(_loaded.Take((int)length).ToArray());
            _loaded = _loaded.Skip((int)length).ToArray();
            return result;
        }

        /// <summary>
        /// Disposing this reader leaves its stream open. The platform's DataReader closes the
        /// stream it reads from unless DetachStream is called first.
        /// </summary>
        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source) { return source.ToArray(0, (int)source.Length); }
        /// <summary>
        /// Only this stub's own Buffer can be read, and any other IBuffer makes the cast throw
        /// InvalidCastException. The platform's ToArray reads any buffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source, uint sourceIndex, int count)
        {
            var result = new byte[count];
            Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Data, sourceIndex, result, 0, count);
            return result;
        }
        public static IBuffer AsBuffer(this byte[] source) { return new global::Windows.Storage.Streams.Buffer(source); }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile)
        {
            return Task.FromResult<Stream>(new FileStream(windowsRuntimeFile.Path, FileMode.OpenOrCreate, FileAccess.Write));
        }
    }
}

namespace Windows.Storage.AccessCache
{
    public struct AccessListEntry
    {
        public string Token { get; set; }
        public string Metadata { get; set; }
    }

    /// <summary>A persisted token list: each entry is a token, the item's path and metadata, newest first.</summary>
    public class StorageItemAccessList
    {
        private readonly string _file;
        private readonly int _maximumItems;
        internal List<string[]> Items { get; }

        internal StorageItemAccessList(string name, int maximumItems)
        {
            _file = Path.Combine(ApplicationData.Current.LocalFolder.Path, name);
            _maximumItems = maximumItems;
            Items = File.Exists(_file) ? JsonSerializer.Deserialize<List<string[]>>(File.ReadAllText(_file)) : new List<string[]>();
        }

        public string Add(IStorageItem file) { return Add(file, string.Empty); }

        public string Add(IStorageItem file, string metadata)
        {
            var existing = Items.FirstOrDefault(i => i[1] == file.Path);
            var token = existing != null ? existing[0] : Guid.NewGuid().ToString("N").ToUpperInvariant();
            AddOrReplace(token, file, metadata);
            return token;
        }

        public void AddOrReplace(string token, IStorageItem file, string metadata)
        {
            Items.RemoveAll(i => i[0] == token || i[1] == file.Path);
            Items.Insert(0, new[] { token, file.Path, metadata ?? string.Empty });
            if (Items.Count > _maximumItems) Items.RemoveRange(_maximumItems, Items.Count - _maximumItems);
            File.WriteAllText(_file, JsonSerializer.Serialize(Items));
        }

        public bool ContainsItem(string token) { return Items.Any(i => i[0] == token); }

        public Task<StorageFile> GetFileAsync(string token)
        {
            var item = Items.FirstOrDefault(i => i[0] == token);
            if (item == null) throw new ArgumentException("The parameter is incorrect.", nameof(token));
            return StorageFile.GetFileFromPathAsync(item[1]);
        }

        public AccessListEntryView Entries => new AccessListEntryView(Items.Select(i => new AccessListEntry { Token = i[0], Metadata = i[2] }).ToList());
    }

    public sealed class StorageItemMostRecentlyUsedList : StorageItemAccessList
    {
        internal StorageItemMostRecentlyUsedList() : base(".mru.json", 25) { }
    }

    public sealed class AccessListEntryView : List<AccessListEntry>
    {
        internal AccessListEntryView(List<AccessListEntry> entries) : base(entries) { }
    }

    public static class StorageApplicationPermissions
    {
        private static StorageItemMostRecentlyUsedList _mru;
        private static StorageItemAccessList _future;
        public static StorageItemMostRecentlyUsedList MostRecentlyUsedList => _mru ?? (_mru = new StorageItemMostRecentlyUsedList());
        public static StorageItemAccessList FutureAccessList => _future ?? (_future = new StorageItemAccessList(".futureaccess.json", 1000));
    }
}

namespace Windows.Storage.Pickers
{
    /// <summary>The pickers open in the phone shell; the user's choice comes back through Application.OnActivated.</summary>
    public sealed class FileOpenPicker
    {
        public string CommitButtonText { get; set; }
        public string SettingsIdentifier { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();
        public ValueSet ContinuationData { get; } = new ValueSet();
        public void PickSingleFileAndContinue() { Windows.Phone.Shell.PhoneShell.OpenPicker("file", FileTypeFilter.ToList(), ContinuationData, CommitButtonText); }
    }

    public sealed class FileSavePicker
    {
        public string CommitButtonText { get; set; }
        public string SettingsIdentifier { get; set; }
        public string SuggestedFileName { get; set; }
        public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();
        public ValueSet ContinuationData { get; } = new ValueSet();
        public void PickSaveFileAndContinue() { Windows.Phone.Shell.PhoneShell.OpenPicker("save", FileTypeChoices.Values.SelectMany(v => v).ToList(), ContinuationData, CommitButtonText, SuggestedFileName); }
    }

    public sealed class FolderPicker
    {
        public string CommitButtonText { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();
        public ValueSet ContinuationData { get; } = new ValueSet();
        public void PickFolderAndContinue() { Windows.Phone.Shell.PhoneShell.OpenPicker("folder", FileTypeFilter.ToList(), ContinuationData, CommitButtonText); }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind { Launch = 0, PickFileContinuation = 1002, PickSaveFileContinuation = 1003, PickFolderContinuation = 1004 }
    public enum ApplicationExecutionState { NotRunning = 0, Running = 1, Suspended = 2, Terminated = 3, ClosedByUser = 4 }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
        ApplicationExecutionState PreviousExecutionState { get; }
    }

    public interface IContinuationActivatedEventArgs : IActivatedEventArgs
    {
        ValueSet ContinuationData { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        internal LaunchActivatedEventArgs(string arguments) { Arguments = arguments; }
        public string Arguments { get; }
        public ActivationKind Kind => ActivationKind.Launch;
        /// <summary>
        /// This is always NotRunning here, while the platform reports the app's actual state before
        /// the launch.
        /// </summary>
        public ApplicationExecutionState PreviousExecutionState => ApplicationExecutionState.NotRunning;
    }

    public abstract class ContinuationEventArgs : IContinuationActivatedEventArgs
    {
        internal ContinuationEventArgs(ActivationKind kind, ValueSet data) { Kind = kind; ContinuationData = data; }
        public ActivationKind Kind { get; }
        /// <summary>
        /// This is always Running here, while the platform reports the state the app was actually
        /// in before this activation.
        /// </summary>
        public ApplicationExecutionState PreviousExecutionState => ApplicationExecutionState.Running;
        public ValueSet ContinuationData { get; }
    }

    public sealed class FileOpenPickerContinuationEventArgs : ContinuationEventArgs
    {
        internal FileOpenPickerContinuationEventArgs(ValueSet data, IReadOnlyList<StorageFile> files) : base(ActivationKind.PickFileContinuation, data) { Files = files; }
        public IReadOnlyList<StorageFile> Files { get; }
    }

    public sealed class FileSavePickerContinuationEventArgs : ContinuationEventArgs
    {
        internal FileSavePickerContinuationEventArgs(ValueSet data, StorageFile file) : base(ActivationKind.PickSaveFileContinuation, data) { File = file; }
        public StorageFile File { get; }
    }

    public sealed class FolderPickerContinuationEventArgs : ContinuationEventArgs
    {
        internal FolderPickerContinuationEventArgs(ValueSet data, StorageFolder folder) : base(ActivationKind.PickFolderContinuation, data) { Folder = folder; }
        public StorageFolder Folder { get; }
    }
}
