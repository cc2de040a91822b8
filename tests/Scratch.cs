/*
 * Helpers for tests that run the built programs as processes: they find the stubs folder, make
 * fresh temporary folders, run a program and check for exit code 0, and poll the log the stubs
 * write. Parallel test runs are off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppInventor.Tests
{
    /// <summary>Scratch folders, the stand-ins in stubs/, and the programs run as processes.</summary>
    static class Scratch
    {
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        public static string Stubs
        {
            get
            {
                string dir = Output;
                // Walks up from the output folder until some ancestor holds stubs; if none does,
                // GetDirectoryName reaches null at the root and Path.Combine throws.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ai-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs a program to its end and gives what it wrote to standard error.</summary>
        public static string Run(string program, string arguments, string workingFolder, params string[] environment)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingFolder,
                RedirectStandardError = true,
            };
            // Values come in name, value pairs, so "A", "1", "B", "2" sets A=1 and B=2.
            for (int i = 0; i < environment.Length; i += 2)
                start.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (Process process = Process.Start(start))
            {
                // Standard error is read to its end before waiting, so a full pipe cannot stall
                // the child.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return errors;
            }
        }

        /// <summary>The lines the stand-ins wrote in a folder, once they hold all the texts looked for.</summary>
        public static string StandIns(string folder, params string[] awaited)
        {
            string log = Path.Combine(folder, "stand-ins.log");
            // Polls up to 100 times at 100 ms each, about ten seconds, until the log exists and
            // contains every awaited text, then returns its text or an empty string.
            for (int i = 0; i < 100 && !(File.Exists(log) && Array.TrueForAll(awaited, File.ReadAllText(log).Contains)); i++)
                Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }
}
