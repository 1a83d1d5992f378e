// Replacement for the XNA 3.1 storage device (Microsoft.Xna.Framework.Storage): the device is the
// SavedGames folder in the user's home folder, and each container a folder inside it.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private readonly string root;

        public StorageDevice()
        {
            root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SavedGames");
            Directory.CreateDirectory(root);
        }

        public bool IsConnected
        {
            get { return Directory.Exists(root) && new DriveInfo(root).IsReady; }
        }

        /// <summary>
        /// The free bytes of the drive that holds the device.
        /// </summary>
        public long FreeSpace
        {
            get { return new DriveInfo(root).AvailableFreeSpace; }
        }

        public StorageContainer OpenContainer(string titleName)
        {
            return new StorageContainer(Directory.CreateDirectory(System.IO.Path.Combine(root, titleName)).FullName);
        }
    }

    public class StorageContainer : IDisposable
    {
        public StorageContainer(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public void Dispose()
        {
        }
    }
}
