// Stand-in for Unity's NiceIO: a path held with '/' separators.
using System.IO;

namespace NiceIO
{
    public sealed record NPath
    {
        readonly string m_Path;

        public NPath(string path) => m_Path = path.Replace('\\', '/').TrimEnd('/');

        public static implicit operator NPath(string path) => new NPath(path);

        public override string ToString() => m_Path;

        public NPath Parent => Path.GetDirectoryName(m_Path);
        public string FileName => Path.GetFileName(m_Path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);
        public string Extension => Path.GetExtension(m_Path).TrimStart('.');

        public bool HasExtension(string extension) => Extension == extension;
        public NPath Combine(NPath other) => $"{m_Path}/{other}";
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public bool IsChildOf(NPath directory) => m_Path.StartsWith(directory.m_Path + "/");
        public NPath RelativeTo(NPath directory) => Path.GetRelativePath(directory.m_Path, m_Path);
    }
}
