/*
 * Hides registry access behind IRegistryKey so callers need not touch Microsoft.Win32 directly.
 * RegistryKeyWrapper forwards each call to the one real key it holds, and wraps every subkey it
 * opens or creates in a new wrapper of its own.
 */
namespace Dazzle.BaseClassLibrary.Registry
{
    /// <summary>A registry key as the parts use it; a missing value or subkey reads as null.</summary>
    public interface IRegistryKey
    {
        object GetValue(string name);

        void SetValue(string name, object value);

        IRegistryKey OpenSubKey(string name);

        IRegistryKey OpenSubKey(string name, bool writable);

        IRegistryKey CreateSubKey(string name);

        string[] GetSubKeyNames();

        /// <summary>Closes the key; closing it again does nothing.</summary>
        void Close();
    }

    /// <summary>An IRegistryKey over a key of the real registry.</summary>
    public sealed class RegistryKeyWrapper : IRegistryKey
    {
        private readonly Microsoft.Win32.RegistryKey key;

        public RegistryKeyWrapper(Microsoft.Win32.RegistryKey key)
        {
            this.key = key;
        }

        /// <summary>
        /// Keeps null as null so that opening a missing subkey yields null, as the interface
        /// promises, instead of a wrapper whose first call would throw.
        /// </summary>
        private static IRegistryKey Wrap(Microsoft.Win32.RegistryKey key)
        {
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        public object GetValue(string name)
        {
            return key.GetValue(name);
        }

        public void SetValue(string name, object value)
        {
            key.SetValue(name, value);
        }

        public IRegistryKey OpenSubKey(string name)
        {
            // The one-argument overload opens the subkey read-only, so SetValue on the result
            // throws UnauthorizedAccessException; pass writable true to change values.
            return Wrap(key.OpenSubKey(name));
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            return Wrap(key.OpenSubKey(name, writable));
        }

        public IRegistryKey CreateSubKey(string name)
        {
            return Wrap(key.CreateSubKey(name));
        }

        public string[] GetSubKeyNames()
        {
            return key.GetSubKeyNames();
        }

        public void Close()
        {
            // Subkeys opened through this wrapper hold their own RegistryKey objects and stay open
            // after this call until each is closed itself.
            key.Close();
        }
    }
}
