/*
 * Declares a P/Invoke into ReceiverShim.dll that takes a caller-allocated Unicode StringBuilder
 * together with its size.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Dazzle.PNAgent
{
    internal static class NativeMethods
    {
        [DllImport("ReceiverShim.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern void GetPrimaryStore([MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]StringBuilder primaryStoreID, int size);
    }
}
