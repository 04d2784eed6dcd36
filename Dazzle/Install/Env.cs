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

        /// <summary>What is installed on the machine.</summary>
        public static class Installer
        {
            /// <summary>The install under this uninstall key is deployed for offline streaming. Not written yet: it comes with the installing side.</summary>
            public static bool GetRadeDeployApp_ByReg(string localRegistryKey)
            {
                throw new System.NotImplementedException();
            }
        }
    }
}
