using System;
using System.IO;

namespace Sollenix.Domain
{
    /// <summary>
    /// File locations of the program, relative to the folder of its binaries.
    /// </summary>
    public static class Locations
    {
        /// <summary>
        /// The Logs folder beside the binaries, created when missing.
        /// </summary>
        public static string LogDirectoryLocation
        {
            get
            {
                return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")).FullName;
            }
        }

        public static string LogFileLocation
        {
            get { return Path.Combine(LogDirectoryLocation, "Sollenix.log"); }
        }
    }
}
