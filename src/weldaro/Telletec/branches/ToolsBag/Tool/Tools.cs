using System.IO;

namespace ToolsBag.Tool
{
    public static class Tools
    {
        /// <summary>
        /// Copies source over target; false when the copy fails
        /// </summary>
        public static bool TryCopyFile(string source, string target)
        {
            try
            {
                File.Copy(source, target, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the folder with all it holds; false when that fails
        /// </summary>
        public static bool TryDeleteFolder(string path)
        {
            try
            {
                Directory.Delete(path, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
