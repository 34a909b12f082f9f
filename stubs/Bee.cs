// Stand-in for Unity's Bee build system: an action runs at once when set up and returns its target path.
using System.Collections.Generic;
using System.IO;
using NiceIO;

namespace Bee.Core
{
    public class Backend
    {
        public List<string> ExtensionsScannedByHash { get; } = new List<string>();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension) => ExtensionsScannedByHash.Add(extension);
    }

    public enum Architecture { x86, x64, Arm64 }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents)
        {
            Directory.CreateDirectory(path.Parent.ToString());
            File.WriteAllText(path.ToString(), contents);
            return path;
        }
    }

    public static class NPathListExtensions
    {
        public static void Add(this List<NPath> list, IEnumerable<NPath> paths) => list.AddRange(paths);
    }
}

namespace Bee.Tools
{
    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath to, NPath from)
        {
            Directory.CreateDirectory(to.Parent.ToString());
            File.Copy(from.ToString(), to.ToString(), true);
            return to;
        }
    }
}

namespace Unity.BuildSystem.NativeProgramSupport
{
    public static class SourcesExtensions
    {
        public static IEnumerable<NPath> ForAny(this IEnumerable<NPath> sources) => sources;
    }
}
