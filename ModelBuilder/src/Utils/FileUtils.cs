using System.IO;

namespace ModelBuilder.Utils
{
    public class FileUtils
    {
        /// <summary>
        /// True while another process holds the file open; a file that does not exist is not locked.
        /// </summary>
        public static bool IsFileLocked(FileInfo aFile)
        {
            if (!aFile.Exists)
                return false;
            try
            {
                using (aFile.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }
    }
}
