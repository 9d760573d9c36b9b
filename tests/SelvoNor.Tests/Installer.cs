/*
 * Run starts SelvoNor.exe as a separate process and returns its exit code and everything it
 * printed. NewFolder makes a unique empty folder under the temp path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxviNia.Tests
{
    /// <summary>
    /// Runs the built SelvoNor.exe as a user does: mono with MONO_IOMAP=all, from the folder that holds tools\
    /// </summary>
    static class Installer
    {
        public static int Run(out string output, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "SelvoNor.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child process from blocking on a
                // full pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SelvoNor.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
