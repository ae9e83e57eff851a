using System.IO;

namespace MeldaRix.Api.Common
{
    public static class BusinessLogic
    {
        /// <summary>
        /// The folder that holds an upload's status file (info.txt) while it runs, below the
        /// system temp folder, ending with a separator.
        /// </summary>
        public static string GetTempDir(string uploadId)
        {
            return Path.Combine(Path.GetTempPath(), uploadId) + Path.DirectorySeparatorChar;
        }
    }
}
