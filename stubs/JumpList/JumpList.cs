// Stand-in for the JumpList library, which NuGet here does not serve: reads the entries of the
// DestList stream of an .automaticDestinations-ms compound file, with only the members the plugin calls.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            return new AutomaticDestination(path, DestListEntry.ReadAll(data));
        }
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo
    {
        public AppIdInfo(string appId) => AppId = appId;

        public string AppId { get; }
    }

    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, List<DestListEntry> entries)
        {
            SourceFile = sourceFile;
            // The file name stem of a jump-list file is its application's AppID.
            AppId = new AppIdInfo(Path.GetFileName(sourceFile).Split('.')[0]);
            DestListEntries = entries;
        }

        public string SourceFile { get; }
        public AppIdInfo AppId { get; }
        public List<DestListEntry> DestListEntries { get; }
    }

    public class DestListEntry
    {
        private const int HeaderSize = 32;
        private const int LastModifiedOffset = 100;

        public string Path { get; private init; }
        public DateTimeOffset LastModified { get; private init; }

        /// <summary>
        /// Version 1 entries keep the path length at offset 112; later versions at 128, with four
        /// bytes after the path.
        /// </summary>
        internal static List<DestListEntry> ReadAll(byte[] data)
        {
            var version = BitConverter.ToInt32(data, 0);
            var count = BitConverter.ToInt32(data, 4);
            var pathLengthOffset = version == 1 ? 112 : 128;
            var trailer = version == 1 ? 0 : 4;
            var entries = new List<DestListEntry>();
            var position = HeaderSize;
            for (var i = 0; i < count && position + pathLengthOffset + 2 <= data.Length; i++)
            {
                var pathLength = BitConverter.ToUInt16(data, position + pathLengthOffset) * 2;
                entries.Add(new DestListEntry
                {
                    LastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, position + LastModifiedOffset)),
                    Path = Encoding.Unicode.GetString(data, position + pathLengthOffset + 2, pathLength)
                });
                position += pathLengthOffset + 2 + pathLength + trailer;
            }
            return entries;
        }
    }
}
