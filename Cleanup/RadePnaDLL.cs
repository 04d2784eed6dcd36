/*
 * Declares RadePNA_OfflineAppDelete from radepna.dll. The static constructor runs before the first
 * call and preloads the library from the configured, environment-expanded path with LoadLibrary.
 * That way the bare-name import resolves to the module already loaded. A load failure is only
 * logged, so the later call can throw, and its caller catches that.
 */
using System.Runtime.InteropServices;

namespace Cleanup {
    internal static class RadePnaDLL {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern System.IntPtr LoadLibrary(string lpFileName);

        [DllImport("radepna.dll", EntryPoint = "RadePNA_OfflineAppDelete")]
        internal static extern uint RadePNA_OfflineAppDelete([MarshalAs(UnmanagedType.LPWStr)] string appName);

        static RadePnaDLL() {
            try {
                if (LoadLibrary(Dazzle.Utils.ExpandEnvironmentVariables(Dazzle.Config.ObrotroRadePnaDll)) == System.IntPtr.Zero) {
                    Dazzle.DB.Tracer.CleanUp.Error("!Failed to load RadePNA.dll");
                }
            } catch (System.Exception) {
                Dazzle.DB.Tracer.CleanUp.Error("!Failed to load RadePNA.dll");
            }
        }
    }
}
