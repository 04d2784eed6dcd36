// ControllerDef.cs - Control data structures

using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    /// <summary>
    /// COM-visible with a fixed GUID; implicit values make On 0, Off 1 and Prompt 2.
    /// </summary>
    [ComVisible(true)]
    [GuidAttribute("82b81996-3bd1-4745-b91f-b94bd586251c")]
    public enum FlashFeatureState
    {
        On,
        Off,
        Prompt
    }
}
