/*
 * Bit flags that combine with bitwise OR, one per detail or icon form, plus composites grouping
 * the icon and raw-icon bits.
 */
using System;

namespace Dazzle.PNAgent
{
    [Flags]
    enum PNADetails : uint
    {
        None = 0x0000000,
        Icon16 = 0x0000002,
        Icon32 = 0x0000004,
        Icon48 = 0x0000008,
        Icon256 = 0x0000010,
        LegacyIcon = 0x0000001,

        BasicDetails = 0x0000020,
        FileTypes = 0x0000040,

        RawIcon16 = 0x0000080,
        RawIcon32 = 0x0000100,
        RawIcon48 = 0x0000200,

        RadeOfflineMode = 1 << 10,
        AllIcons = Icon16 | Icon32 | Icon48 | Icon256,
        AllRawIcons = RawIcon16 | RawIcon32 | RawIcon48,
        /// <summary>
        /// 0x7FF sets bits 0 to 10, which covers every named flag including RadeOfflineMode at
        /// 0x400.
        /// </summary>
        All = 0x00007FF,
    }
}
