using System.IO;
using System.Linq;

namespace Landedex.Utilities
{
    public static class FileSystemUtility
    {
        /// <summary>
        /// Makes a relative path that cannot leave its folder: backslashes become slashes, and
        /// empty, "." and ".." segments and invalid file name characters are dropped.
        /// </summary>
        public static string SanitizePath(string path)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var segments = (path ?? "").Replace('\\', '/').Split('/')
                .Select(s => new string(s.Where(c => !invalid.Contains(c)).ToArray()))
                .Where(s => s.Length > 0 && s != "." && s != "..");
            return string.Join("/", segments);
        }
    }
}
