using System.IO;

namespace CyraZo.Extensions
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// The file itself when it does not exist yet, else the first free "name (n).ext" in the
        /// same folder.
        /// </summary>
        public static FileInfo GetUniqueFileInDir(this FileInfo file)
        {
            var name = Path.GetFileNameWithoutExtension(file.Name);
            var result = file;
            for (var i = 1; result.Exists; i++)
                result = new FileInfo(Path.Combine(file.DirectoryName, $"{name} ({i}){file.Extension}"));
            return result;
        }
    }
}
