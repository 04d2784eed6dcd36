using Dazzle.BaseClassLibrary.Registry;

namespace Dazzle.Install
{
    /// <summary>The machine as the installer side sees it.</summary>
    public static class Env
    {
        /// <summary>The registry roots, over the real registry.</summary>
        public static class Registry
        {
            public static IRegistryKey LocalMachine
            {
                get { return new RegistryKeyWrapper(Microsoft.Win32.Registry.LocalMachine); }
            }

            public static IRegistryKey CurrentUser
            {
                get { return new RegistryKeyWrapper(Microsoft.Win32.Registry.CurrentUser); }
            }
        }
    }
}
