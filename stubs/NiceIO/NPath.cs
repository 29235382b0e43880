// Replacement for the NiceIO path library, which no package registry serves: only the members
// that this project calls.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public static implicit operator string(NPath path)
        {
            return path?._path;
        }

        public override string ToString()
        {
            return _path;
        }

        public NPath Parent => new NPath(Path.GetDirectoryName(Path.GetFullPath(_path)));

        public NPath Combine(string name)
        {
            return new NPath(Path.Combine(_path, name));
        }

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);

        public bool FileExists()
        {
            return File.Exists(_path);
        }

        public string ReadAllText()
        {
            return File.ReadAllText(_path);
        }

        public string InQuotes()
        {
            return "\"" + _path + "\"";
        }
    }
}
