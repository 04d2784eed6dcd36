using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dazzle.DB;

namespace Dazzle.Install
{
    /// <summary>A shortcut file: where it lies, the program it starts, its arguments and its icon.</summary>
    public interface IShortcut
    {
        string Location { get; }

        string TargetPath { get; }

        string Arguments { get; }

        string IconLocation { get; }
    }

    /// <summary>
    /// A Windows shell-link (.lnk) file, read and written after the documented format (MS-SHLLINK):
    /// the 76-byte header, the LinkInfo structure with the target's local path (ANSI and UTF-16),
    /// the string data (counted UTF-16: arguments, icon location) and the terminal block. Reading
    /// skips a target ID list, and takes the local path and the strings as any writer gives them.
    /// </summary>
    public class ShellLink : IShortcut
    {
        private static readonly Guid LinkCLSID = new Guid("00021401-0000-0000-C000-000000000046");
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

        /// <summary>The string data's flags in the order of the strings: name, relative path, working directory, arguments, icon location.</summary>
        private static readonly int[] StringFlags = { 0x4, 0x8, 0x10, HasArguments, HasIconLocation };

        public string Location { get; private set; }

        public string TargetPath { get; set; }

        public string Arguments { get; set; }

        public string IconLocation { get; set; }

        /// <summary>Writes the shortcut to file (its folder is made), which becomes its location.</summary>
        public void Save(string file)
        {
            int flags = HasLinkInfo | IsUnicode | (Arguments != null ? HasArguments : 0) | (IconLocation != null ? HasIconLocation : 0);
            byte[] path = Encoding.Default.GetBytes(TargetPath + "\0");
            byte[] pathUnicode = Encoding.Unicode.GetBytes(TargetPath + "\0");
            const int headerSize = 0x24, volumeIdSize = 0x11;
            int pathOffset = headerSize + volumeIdSize;
            int pathUnicodeOffset = pathOffset + path.Length + 1;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (BinaryWriter w = new BinaryWriter(File.Create(file), Encoding.Unicode))
            {
                w.Write(0x4C);
                w.Write(LinkCLSID.ToByteArray());
                w.Write(flags);
                w.Write(new byte[36]); // file attributes, three times, file size, icon index
                w.Write(1); // show normal
                w.Write(new byte[12]); // hot key, reserved
                w.Write(pathUnicodeOffset + pathUnicode.Length + 2);
                foreach (int value in new[] { headerSize, 1, headerSize, pathOffset, 0, pathOffset + path.Length, pathUnicodeOffset, pathUnicodeOffset + pathUnicode.Length })
                {
                    w.Write(value);
                }
                foreach (int value in new[] { volumeIdSize, 3, 0, 0x10 }) // volume: fixed drive, no serial number, label at 0x10
                {
                    w.Write(value);
                }
                w.Write((byte)0);
                w.Write(path);
                w.Write((byte)0);
                w.Write(pathUnicode);
                w.Write((short)0);
                foreach (string s in new[] { Arguments, IconLocation }.Where(s => s != null))
                {
                    w.Write((ushort)s.Length);
                    w.Write(s.ToCharArray());
                }
                w.Write(0);
            }
            Location = file;
        }

        /// <summary>The shortcut in file; an exception when it is no shell link.</summary>
        public static ShellLink Load(string file)
        {
            ShellLink link = new ShellLink { Location = file };
            using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
            {
                if (r.ReadInt32() != 0x4C || new Guid(r.ReadBytes(16)) != LinkCLSID)
                {
                    throw new InvalidDataException(file + " is no shell link");
                }
                int flags = r.ReadInt32();
                r.ReadBytes(0x4C - 24);
                if ((flags & HasLinkTargetIDList) != 0)
                {
                    r.ReadBytes(r.ReadUInt16());
                }
                if ((flags & HasLinkInfo) != 0)
                {
                    int size = r.ReadInt32();
                    link.TargetPath = LocalPath(r.ReadBytes(size - 4), size);
                }
                foreach (int flag in StringFlags.Where(f => (flags & f) != 0))
                {
                    int count = r.ReadUInt16();
                    string s = (flags & IsUnicode) != 0 ? Encoding.Unicode.GetString(r.ReadBytes(2 * count)) : Encoding.Default.GetString(r.ReadBytes(count));
                    if (flag == HasArguments)
                    {
                        link.Arguments = s;
                    }
                    else if (flag == HasIconLocation)
                    {
                        link.IconLocation = s;
                    }
                }
            }
            return link;
        }

        /// <summary>The local path (base path and suffix) of a LinkInfo structure (info: after its size), or null when it has none.</summary>
        private static string LocalPath(byte[] info, int size)
        {
            Func<int, int> field = offset => BitConverter.ToInt32(info, offset - 4);
            if ((field(8) & 1) == 0)
            {
                return null;
            }
            if (field(4) >= 0x24 && field(0x1C) != 0)
            {
                return UnicodeString(info, field(0x1C) - 4) + UnicodeString(info, field(0x20) - 4);
            }
            return AnsiString(info, field(0x10) - 4) + AnsiString(info, field(0x18) - 4);
        }

        private static string AnsiString(byte[] data, int start)
        {
            return Encoding.Default.GetString(data, start, Array.IndexOf(data, (byte)0, start) - start);
        }

        private static string UnicodeString(byte[] data, int start)
        {
            int end = start;
            while (data[end] != 0 || data[end + 1] != 0)
            {
                end += 2;
            }
            return Encoding.Unicode.GetString(data, start, end - start);
        }
    }

    public static partial class Env
    {
        /// <summary>The shortcut files of a folder.</summary>
        public static class Shortcuts
        {
            /// <summary>The .lnk files in dir (and its subfolders with AllDirectories) that read as shell links; none for "" or a missing folder.</summary>
            public static IEnumerable<IShortcut> GetShortcuts(string dir, SearchOption option)
            {
                List<IShortcut> shortcuts = new List<IShortcut>();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return shortcuts;
                }
                foreach (string file in Directory.GetFiles(dir, "*.lnk", option))
                {
                    try
                    {
                        shortcuts.Add(ShellLink.Load(file));
                    }
                    catch (Exception e)
                    {
                        Tracer.Install.Error(e, "Could not read the shortcut {0}", file);
                    }
                }
                return shortcuts;
            }
        }
    }
}
