/*
 * A COM-visible object through which native code hands the managed side function pointers for five
 * operations. Each pointer is wrapped as a typed delegate and stored in a public field, which
 * managed code then invokes to call back into native code. The IntPtr overload of RegisterCallback
 * picks the delegate type for the code, converts the pointer, and passes the result to the
 * Delegate overload, which stores it in the matching field. Registering the same code again
 * replaces the earlier delegate.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Diagnostics;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// ClassInterfaceType.None exposes only the implemented interface to COM, and the fixed Guid
    /// gives the class a stable CLSID.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),
    Guid("e5a04dab-5d65-448f-b919-79f108f05182")]
    [ComVisible(true)]
    public class InteropCallback : Obrotro.RedirectionManager.COM.IInteropCallback
    {
        /// <summary>
        /// Each delegate type describes a native stdcall function taking ANSI strings; its
        /// signature must match the native function exactly for arguments and return values to
        /// marshal correctly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int Delegate_for_GetGlobalChannelNumber(Int32 sessionUniqueId, string channelName);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_CreateChannelComms(Int32 sessionUniqueId, string channelName, string pipeName);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_WaitForUIShowup(Int32 sessionUniqueId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_StartOrEndSeamlessModalMode(Int32 sessionUniqueId, bool start);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate IntPtr Delegate_for_GetSessionMainWindow(Int32 sessionUniqueId);

        /// <summary>
        /// Each field stays null until its code is registered, so invoking it earlier throws
        /// NullReferenceException.
        /// </summary>
        public Delegate_for_GetGlobalChannelNumber GetGlobalChannelNumber;
        public Delegate_for_CreateChannelComms CreateChannelComms;
        public Delegate_for_WaitForUIShowup WaitForUIShowup;
        public Delegate_for_StartOrEndSeamlessModalMode StartOrEndSeamlessModalMode;
        public Delegate_for_GetSessionMainWindow GetSessionMainWindow;


        #region IInteropCallback Members

        public void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction)
        {
            // A code not matched below leaves type null, and GetDelegateForFunctionPointer then
            // throws ArgumentNullException.
            Type type = null;
            
            switch (code)
            {
                case InteropCallbackFunction.GetGlobalChannelNumber:
                    type = typeof(Delegate_for_GetGlobalChannelNumber);
                    break;
                case InteropCallbackFunction.CreateChannelComms:
                    type = typeof(Delegate_for_CreateChannelComms);
                    break;
                case InteropCallbackFunction.WaitForUIShowup:
                    type = typeof(Delegate_for_WaitForUIShowup);
                    break;
                case InteropCallbackFunction.StartOrEndSeamlessModalMode:
                    type = typeof(Delegate_for_StartOrEndSeamlessModalMode);
                    break;
                case InteropCallbackFunction.GetSessionMainWindow:
                    type = typeof(Delegate_for_GetSessionMainWindow);
                    break;
            };

            // The resulting delegate calls the native function directly, so the native function
            // must stay valid for as long as the delegate is used.
            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, type));
        }

        /// <summary>
        /// Also usable to register a managed delegate; the cast throws InvalidCastException when
        /// its type does not match the code's delegate type, and an unknown code stores nothing.
        /// </summary>
        public void RegisterCallback(InteropCallbackFunction code, Delegate method)
        {
            switch (code)
            {
                case InteropCallbackFunction.GetGlobalChannelNumber:
                    this.GetGlobalChannelNumber = (Delegate_for_GetGlobalChannelNumber)method;
                    break;
                case InteropCallbackFunction.CreateChannelComms:
                    this.CreateChannelComms = (Delegate_for_CreateChannelComms)method;
                    break;
                case InteropCallbackFunction.WaitForUIShowup:
                    this.WaitForUIShowup = (Delegate_for_WaitForUIShowup)method;
                    break;
                case InteropCallbackFunction.StartOrEndSeamlessModalMode:
                    this.StartOrEndSeamlessModalMode = (Delegate_for_StartOrEndSeamlessModalMode)method;                   
                    break;
                case InteropCallbackFunction.GetSessionMainWindow:
                    this.GetSessionMainWindow = (Delegate_for_GetSessionMainWindow)method;
                    break;
            };
        }

        #endregion
    }
}
