/*
 * COM-visible display types: an enum of client display modes and a struct carrying the current
 * mode, each with a fixed GUID for COM callers.
 */
using System.Runtime.InteropServices;


namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [GuidAttribute("CFA1BA68-D227-4D9D-9595-5E5EF533D8F0")]
    public enum DisplayMode
    {
        Unknown,
        ScaleToFit,
        ActualSize,
        ChangingResolution,
        /// <summary>
        /// MAX takes the implicit value 4, one past ChangingResolution.
        /// </summary>
        MAX
    }

    [ComVisible(true)]
    [GuidAttribute("DAE7D2C5-2E95-4806-B1EB-1CF4B8BAE483")]
    public struct DisplaySettingsData
    {
        /// <summary>
        /// Specifies current client display mode. 
        /// </summary>
        public DisplayMode displayMode;
    }
}
