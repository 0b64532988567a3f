// Stand-in for the phone's storage runtime (Windows.Storage): not the phone's code, only the
// members that Installer.cs and the example call, doing real file work with System.IO. As on the
// phone, a path may use '\' as its separator, and a missing file throws FileNotFoundException.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }

    public enum FileAccessMode { Read }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder {
            // Each read creates LocalState under the current working directory and returns a new
            // folder object, unlike the phone, where it is the app's own data folder.
            get { return new StorageFolder(Directory.CreateDirectory("LocalState").FullName); }
        }
    }

    public class StorageFolder
    {
        public String Path { get; }

        internal StorageFolder(String path) {
            Path = path;
        }

        public Task<StorageFolder> CreateFolderAsync(String name, CreationCollisionOption option) {
            String path = System.IO.Path.Combine(Path, name);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
            return Task.FromResult(new StorageFolder(Directory.CreateDirectory(path).FullName));
        }

        public Task<StorageFile> CreateFileAsync(String name, CreationCollisionOption option) {
            String path = System.IO.Path.Combine(Path, name);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path)) {
                File.WriteAllText(path, "");
            }
            return StorageFile.GetFileFromPathAsync(path);
        }

        public Task<StorageFile> GetFileAsync(String name) {
            return StorageFile.GetFileFromPathAsync(System.IO.Path.Combine(Path, name));
        }
    }

    public class StorageFile
    {
        public String Path { get; }

        public String Name {
            get { return System.IO.Path.GetFileName(Path); }
        }

        private StorageFile(String path) {
            Path = path;
        }

        public static Task<StorageFile> GetFileFromPathAsync(String path) {
            path = System.IO.Path.GetFullPath(path.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            if (!File.Exists(path)) {
                throw new FileNotFoundException("File not found: " + path, path);
            }
            return Task.FromResult(new StorageFile(path));
        }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode mode) {
            return Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(File.OpenRead(Path)));
        }

        public Task DeleteAsync() {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public static class FileIO
    {
        public static Task AppendTextAsync(StorageFile file, String contents) {
            return File.AppendAllTextAsync(file.Path, contents);
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { }

    internal class FileRandomAccessStream : IRandomAccessStream
    {
        internal readonly Stream Stream;

        internal FileRandomAccessStream(Stream stream) {
            Stream = stream;
        }

        public void Dispose() {
            Stream.Dispose();
        }
    }
}

namespace Windows.Storage.Pickers { }

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IRandomAccessStream stream) {
            // This stub only takes its own stream type and hands back that file stream; the real
            // extension wraps any IRandomAccessStream.
            return ((FileRandomAccessStream)stream).Stream;
        }
    }
}
