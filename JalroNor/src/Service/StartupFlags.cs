using System;
using System.Linq;

namespace Sollenix.Service
{
    /// <summary>
    /// Working mode flags read from the command line; the switches are matched case-insensitively
    /// and any other argument, such as "/debug", is not a flag.
    /// </summary>
    public static class StartupFlags
    {
        public static bool ConsoleMode { get; private set; }

        public static bool RunService { get; private set; }

        public static bool StopService { get; private set; }

        public static void Initialize(string[] args)
        {
            ConsoleMode = HasFlag(args, "/console");
            RunService = HasFlag(args, "/runService");
            StopService = HasFlag(args, "/stopService");
        }

        private static bool HasFlag(string[] args, string flag)
        {
            return args.Any(arg => string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
