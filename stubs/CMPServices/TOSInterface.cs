// Replacement of the services library's TOSInterface (CMPServices): the operating system calls
// that PIEngineInt makes to find its files.
using System;
using System.IO;

namespace CMPServices
{
    public static class TOSInterface
    {
        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string getApplicationPath()
        {
            return AppContext.BaseDirectory;
        }

        public static string getAppDir()
        {
            return getApplicationPath();
        }

        /// <summary>
        /// The system's common program files folder; empty where the system has none.
        /// </summary>
        public static string getCommonFilesDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        }

        public static bool fileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// The folder at or below startDir that holds fileName, startDir first, or "" when none
        /// does.
        /// </summary>
        public static string findPathTo(string startDir, string fileName)
        {
            if (File.Exists(Path.Combine(startDir, fileName)))
                return startDir;
            foreach (string subDir in Directory.GetDirectories(startDir))
            {
                string Rvalue = findPathTo(subDir, fileName);
                if (Rvalue.Length > 0)
                    return Rvalue;
            }
            return "";
        }
    }
}
