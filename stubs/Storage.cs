// Stand-in for Windows.Storage: the app's local folder is a real folder under the user's local
// application data, named for the entry assembly, and LocalSettings are kept in a file there across
// runs. Files, streams and the System.IO extensions the library calls work on real files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    /// <summary>
    /// GenerateUniqueName, the Windows Runtime's 0, is missing; Mode turns any value other than
    /// ReplaceExisting and OpenIfExists into FileMode.CreateNew, which fails on an existing file
    /// like FailIfExists.
    /// </summary>
    public enum CreationCollisionOption { ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }

    public interface IStorageItem
    {
        string Path { get; }
    }

    public interface IStorageFile : IStorageItem { }

    public sealed class ApplicationData
    {
        ApplicationData()
        {
            var path = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                Assembly.GetEntryAssembly()?.GetName().Name ?? "App");
            Directory.CreateDirectory(path);
            LocalFolder = new StorageFolder(path);
            LocalSettings = new ApplicationDataContainer(IOPath.Combine(path, "LocalSettings.json"));
        }

        public static ApplicationData Current { get; } = new ApplicationData();
        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string file) { Values = new ApplicationDataContainerSettings(file); }
        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>Each value is saved with its type's name and given back with that type.</summary>
    public sealed class ApplicationDataContainerSettings
    {
        readonly string _File;
        readonly Dictionary<string, object> _Values = new Dictionary<string, object>();

        internal ApplicationDataContainerSettings(string file)
        {
            _File = file;
            if (!File.Exists(file)) return;
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)))
                _Values[pair.Key] = JsonSerializer.Deserialize(pair.Value[1], Type.GetType(pair.Value[0]));
        }

        public bool ContainsKey(string key)
        {
            lock (_Values) return _Values.ContainsKey(key);
        }

        public object this[string key]
        {
            get { lock (_Values) return _Values.TryGetValue(key, out var value) ? value : null; }
            // Each set rewrites the whole JSON file under the lock; there is no Remove, unlike the
            // Windows Runtime's Values, which is a full property set.
            set
            {
                lock (_Values)
                {
                    _Values[key] = value;
                    File.WriteAllText(_File, JsonSerializer.Serialize(_Values.ToDictionary(pair => pair.Key,
                        pair => new[] { pair.Value.GetType().FullName, JsonSerializer.Serialize(pair.Value, pair.Value.GetType()) })));
                }
            }
        }
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path) { Path = path; }
        public string Path { get; }

        /// <summary>Null when there is no item of that name.</summary>
        public IAsyncOperation<IStorageItem> TryGetItemAsync(string name)
        {
            var path = IOPath.Combine(Path, name);
            return Task.Run<IStorageItem>(() => File.Exists(path) ? new StorageFile(path) : Directory.Exists(path) ? new StorageFolder(path) : null).AsAsyncOperation();
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName) => CreateFileAsync(desiredName, CreationCollisionOption.FailIfExists);

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            var path = IOPath.Combine(Path, desiredName);
            return Task.Run(() =>
            {
                new FileStream(path, WindowsRuntimeStorageExtensions.Mode(options)).Dispose();
                return new StorageFile(path);
            }).AsAsyncOperation();
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = path; }
        public string Path { get; }

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return Task.Run<IRandomAccessStreamWithContentType>(() => new FileRandomAccessStream(File.OpenRead(Path))).AsAsyncOperation();
        }
    }

    public static class FileIO
    {
        public static IAsyncAction WriteTextAsync(IStorageFile file, string contents) => File.WriteAllTextAsync(file.Path, contents).AsAsyncAction();
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Has no Length or Capacity, unlike the Windows Runtime's IBuffer; only this stub's Buffer
    /// carries bytes, and CryptographicBuffer casts to it.
    /// </summary>
    public interface IBuffer { }

    internal sealed class Buffer : IBuffer
    {
        internal Buffer(byte[] bytes) { Bytes = bytes; }
        internal byte[] Bytes { get; }
    }

    public interface IRandomAccessStream : IDisposable { }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream { }

    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal FileRandomAccessStream(Stream stream) { Stream = stream; }
        internal Stream Stream { get; }
        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// The cast means only streams from this stub's OpenReadAsync convert; the
        /// System.Runtime.WindowsRuntime method takes any IRandomAccessStream.
        /// </summary>
        public static Stream AsStreamForRead(this IRandomAccessStream windowsRuntimeStream) => ((FileRandomAccessStream)windowsRuntimeStream).Stream;
    }

    public static class WindowsRuntimeStorageExtensions
    {
        internal static FileMode Mode(CreationCollisionOption option) =>
            option == CreationCollisionOption.ReplaceExisting ? FileMode.Create
            : option == CreationCollisionOption.OpenIfExists ? FileMode.OpenOrCreate
            : FileMode.CreateNew;

        public static Task<Stream> OpenStreamForWriteAsync(this StorageFolder rootDirectory, string relativePath, CreationCollisionOption creationCollisionOption)
        {
            return Task.Run<Stream>(() => new FileStream(Path.Combine(rootDirectory.Path, relativePath), Mode(creationCollisionOption), FileAccess.Write));
        }
    }
}
