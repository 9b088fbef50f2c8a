using Microsoft.Win32;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Reads and writes keys below a registry root; a key that is not there reads as empty.
    /// </summary>
    public class RegistryHelper
    {
        public string[] GetSubEntries(RegistryKey root, string path)
        {
            using (RegistryKey key = root.OpenSubKey(path))
                return key == null ? new string[0] : key.GetSubKeyNames();
        }

        public string[] GetValueNames(RegistryKey root, string path)
        {
            using (RegistryKey key = root.OpenSubKey(path))
                return key == null ? new string[0] : key.GetValueNames();
        }

        /// <summary>
        /// A value as text; a null name reads the key's default value.
        /// </summary>
        public string GetStringValue(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(name ?? "");
                return value == null ? "" : value.ToString();
            }
        }

        public void SetStringValue(RegistryKey root, string path, string name, string value)
        {
            using (RegistryKey key = root.CreateSubKey(path))
                key.SetValue(name, value ?? "");
        }

        public void CreateSubKey(RegistryKey root, string path)
        {
            root.CreateSubKey(path).Close();
        }

        public void DeleteSubKeyTree(RegistryKey root, string path)
        {
            root.DeleteSubKeyTree(path, false);
        }
    }
}
