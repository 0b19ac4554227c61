/*
 * Runs the program named in args[1] elevated with "/S", waits for it to exit, then launches
 * args[2] with args[3] as its arguments.
 */
using System;
using System.Diagnostics;

namespace Updater
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine(args.Length);

            // Fewer than four arguments returns -1, and four or more always returns 0, even
            // without "appupdate" or when a start fails.
            if (args.Length >= 4)
            {
                Console.WriteLine(args[0]);
                if (args[0].Equals("appupdate"))
                {
                    Console.WriteLine(args[1]);

                    ProcessStartInfo pInfo = new ProcessStartInfo()
                    {
                        FileName = args[1],
                        Arguments = "/S",
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    try
                    {
                        // Waiting makes args[1] exit before args[2] starts; a Win32Exception from
                        // either start is swallowed.
                        Process.Start(pInfo).WaitForExit();
                        pInfo = new ProcessStartInfo()
                        {
                            FileName = args[2],
                            Arguments = args[3]
                        };
                        Process.Start(pInfo);
                    }
                    catch (System.ComponentModel.Win32Exception) { }
                }

                return 0;
            }

            return -1;
        }
    }
}
