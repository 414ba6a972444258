// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Storage, which MonoGame does not have: the members the game calls,
// keeping each container as a folder on disk (under RootDirectory) so saved progress survives between runs.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        /// <summary>Where the containers are kept: the user's local application data folder.</summary>
        public static string RootDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return Complete(new StorageDevice(), callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return ((Task<StorageDevice>)result).Result;
        }

        public bool IsConnected
        {
            get { return Directory.Exists(RootDirectory); }
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return Complete(new StorageContainer(Path.Combine(RootDirectory, displayName)), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return ((Task<StorageContainer>)result).Result;
        }

        static IAsyncResult Complete<T>(T value, AsyncCallback callback, object state)
        {
            var source = new TaskCompletionSource<T>(state);
            source.SetResult(value);
            if (callback != null)
                callback(source.Task);
            return source.Task;
        }
    }

    public class StorageContainer : IDisposable
    {
        readonly string m_folder;

        internal StorageContainer(string folder)
        {
            m_folder = folder;
            Directory.CreateDirectory(folder);
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(m_folder, file));
        }

        public Stream OpenFile(string file, FileMode mode)
        {
            return File.Open(Path.Combine(m_folder, file), mode);
        }

        /// <summary>
        /// Empty in this stub, since each file stream writes straight into the folder; in XNA,
        /// disposing the container is what commits its changes to the device.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
