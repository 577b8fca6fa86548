// The operating system as the add-in sees it: its file system and registry, and the plain
// implementation over System.IO and Microsoft.Win32 that the add-in's start creates.
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace CalsaFen.OperatingSystemDependencies.Interfaces
{
    /// <summary>
    /// Gives the file system and the registry as two separate views; the OperatingSystem class
    /// below implements all three interfaces and hands out itself for both.
    /// </summary>
    public interface IOperatingSystem
    {
        IFileSystem FileSystem { get; }
        IRegistry Registry { get; }
    }

    public interface IFileSystem
    {
        string TempPath { get; }
        bool ExistsFile(string fileName);
        void DeleteFile(string fileName);
        void CreateDirectory(string directoryName);
        void SaveTextFile(string fileName, string text, Encoding encoding);
        bool IsFileReadOnly(string fileName);
        void SetFileReadOnly(string fileName, bool readOnly);
    }

    public interface IRegistry
    {
        bool ExistsSubkey(RegistryHive registryHive, string subkeyName);
        T GetValue<T>(RegistryHive registryHive, string subkeyName, string valueName, T defaultValue);
    }
}

namespace CalsaFen.OperatingSystemDependencies
{
    using CalsaFen.OperatingSystemDependencies.Interfaces;

    public class OperatingSystem : IOperatingSystem, IFileSystem, IRegistry
    {
        public IFileSystem FileSystem => this;
        public IRegistry Registry => this;

        public string TempPath => Path.GetTempPath();
        public bool ExistsFile(string fileName) => File.Exists(fileName);
        /// <summary>
        /// File.Delete does nothing when the file is missing, but throws for a read-only file or
        /// for one that another process holds open.
        /// </summary>
        public void DeleteFile(string fileName) => File.Delete(fileName);
        public void CreateDirectory(string directoryName) => Directory.CreateDirectory(directoryName);
        public void SaveTextFile(string fileName, string text, Encoding encoding) => File.WriteAllText(fileName, text, encoding);
        /// <summary>
        /// FileInfo.IsReadOnly throws FileNotFoundException for a missing file, both when it is
        /// read and when it is set.
        /// </summary>
        public bool IsFileReadOnly(string fileName) => new FileInfo(fileName).IsReadOnly;
        public void SetFileReadOnly(string fileName, bool readOnly) => new FileInfo(fileName).IsReadOnly = readOnly;

        public bool ExistsSubkey(RegistryHive registryHive, string subkeyName)
        {
            // OpenSubKey returns null for a missing subkey, which gives false; both keys are
            // disposed when the using blocks end.
            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
            using (var subkey = baseKey.OpenSubKey(subkeyName))
                return subkey != null;
        }

        public T GetValue<T>(RegistryHive registryHive, string subkeyName, string valueName, T defaultValue)
        {
            // A missing subkey or value gives null and so defaultValue, and so does a value of
            // another type, because the stored object is tested against T without conversion: a
            // DWORD comes back as an int, so asking for it as bool or string returns defaultValue.
            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
            using (var subkey = baseKey.OpenSubKey(subkeyName))
                return subkey?.GetValue(valueName) is T value ? value : defaultValue;
        }
    }
}
