namespace WindowUtil
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// The start: an argument is a process id or a package full name; with none, the resource check runs.
    /// </summary>
    internal class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                UWPLocalizedName.GetDisplayNameAsSystem();
            }

            foreach (var arg in args)
            {
                int pid;
                Console.WriteLine(int.TryParse(arg, out pid)
                    ? UWPLocalizedName.GetLocalizedUWPName(Process.GetProcessById(pid))
                    : UWPLocalizedName.GetAppLocalizedNameFromReg(arg));
            }
        }

        // Standard error keeps the trace apart from the names.
        internal static void DebugLog(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
