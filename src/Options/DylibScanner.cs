using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MiaoQianAppleMaster.Options
{
    // Lists the app's own dynamic libraries, and holds the one Mach-O load-command walker that
    // PackageSigner also uses to add and remove commands.
    public static class DylibScanner
    {
        internal const uint LoadDylib = 0xc;
        internal const uint LoadWeakDylib = 0x80000018;

        public static List<string> GetDynamicLibraryInfo(string ipaPath, string executableName)
        {
            byte[] binary = IpaParser.ReadAppFile(ipaPath, executableName);
            if (binary == null)
            {
                throw new InvalidDataException("IPA 中没有找到主程序：" + executableName);
            }

            // A fat file's slices link the same libraries, so the first one is enough.
            List<string> names = GetDylibNames(binary, GetSlices(binary)[0]);
            names.RemoveAll(delegate(string name) { return name.StartsWith("/System/", StringComparison.Ordinal) || name.StartsWith("/usr/", StringComparison.Ordinal); });
            return names;
        }

        // The names of a slice's LC_LOAD_DYLIB and LC_LOAD_WEAK_DYLIB commands, in file order.
        internal static List<string> GetDylibNames(byte[] binary, int slice)
        {
            List<string> names = new List<string>();
            foreach (int command in GetLoadCommands(binary, slice))
            {
                string name = GetDylibName(binary, command);
                if (name != null)
                {
                    names.Add(name);
                }
            }
            return names;
        }

        // Returns where each thin Mach-O starts: 0 for a thin file, each slice's offset for a fat one.
        internal static List<int> GetSlices(byte[] binary)
        {
            List<int> slices = new List<int>();
            if (binary.Length >= 8 && BinaryPrimitives.ReadUInt32BigEndian(binary) == 0xcafebabe)
            {
                uint count = BinaryPrimitives.ReadUInt32BigEndian(binary.AsSpan(4));
                for (int i = 0; i < count; i++)
                {
                    slices.Add((int)BinaryPrimitives.ReadUInt32BigEndian(binary.AsSpan(8 + i * 20 + 8)));
                }
            }
            else
            {
                slices.Add(0);
            }

            foreach (int slice in slices)
            {
                if (binary.Length < slice + 28 || (Read(binary, slice) != 0xfeedface && Read(binary, slice) != 0xfeedfacf))
                {
                    throw new InvalidDataException("主程序不是有效的 Mach-O 文件");
                }
            }
            return slices;
        }

        internal static bool Is64Bit(byte[] binary, int slice)
        {
            return Read(binary, slice) == 0xfeedfacf;
        }

        // Offset of the byte after the last load command of a slice.
        internal static int GetCommandsEnd(byte[] binary, int slice)
        {
            return slice + (Is64Bit(binary, slice) ? 32 : 28) + (int)Read(binary, slice + 20);
        }

        // Absolute offsets of a slice's load commands, in file order.
        internal static List<int> GetLoadCommands(byte[] binary, int slice)
        {
            List<int> commands = new List<int>();
            int command = slice + (Is64Bit(binary, slice) ? 32 : 28);
            uint count = Read(binary, slice + 16);
            for (int i = 0; i < count; i++)
            {
                commands.Add(command);
                command += (int)Read(binary, command + 4);
            }
            return commands;
        }

        // The library name of an LC_LOAD_DYLIB or LC_LOAD_WEAK_DYLIB command, or null for any other command.
        internal static string GetDylibName(byte[] binary, int command)
        {
            uint cmd = Read(binary, command);
            if (cmd != LoadDylib && cmd != LoadWeakDylib)
            {
                return null;
            }
            int limit = command + (int)Read(binary, command + 4);
            int start = command + (int)Read(binary, command + 8);
            int end = Array.IndexOf(binary, (byte)0, start, limit - start);
            return Encoding.UTF8.GetString(binary, start, (end < 0 ? limit : end) - start);
        }

        internal static uint Read(byte[] binary, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(binary.AsSpan(offset));
        }
    }
}
