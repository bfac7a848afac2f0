using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace QualityGates.Tests
{
    public class ProgramResult
    {
        public int ExitCode;
        public string Output;
        public string Error;
    }

    // Runs the built programs (out/<project>/) the way their users do: a copy of the program's folder,
    // its X.exe.config pointed at the test's stand-ins, started with mono.
    public static class Programs
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "Directory.Build.props")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string Out(string project) { return Path.Combine(Root, "out", project); }

        // The copies of one test run live in one folder, removed when the run ends.
        static readonly string Copies = CreateCopiesFolder();

        static string CreateCopiesFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "qg-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            EventHandler remove = (s, e) => { try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
            return folder;
        }

        public static string Prepare(string project, IDictionary<string, string> config)
        {
            var folder = Path.Combine(Copies, project + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            foreach (var file in Directory.GetFiles(Out(project), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, file.Substring(Out(project).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            foreach (var file in Directory.GetFiles(folder, "*.exe.config"))
            {
                var text = File.ReadAllText(file);
                foreach (var pair in config ?? new Dictionary<string, string>())
                {
                    var value = System.Security.SecurityElement.Escape(pair.Value);
                    text = Regex.Replace(text, "(<add\\s+key=\"" + Regex.Escape(pair.Key) + "\"\\s+value=\")[^\"]*\"", m => m.Groups[1].Value + value + "\"");
                    text = Regex.Replace(text, "(<setting\\s+name=\"" + Regex.Escape(pair.Key) + "\"[^>]*>\\s*<value>)[^<]*(</value>)", m => m.Groups[1].Value + value + m.Groups[2].Value);
                }
                File.WriteAllText(file, text);
            }
            return folder;
        }

        public static ProgramResult Run(string folder, string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(folder, exe) + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in args)
                info.Arguments += " \"" + arg.Replace("\"", "\\\"") + "\"";
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                info.EnvironmentVariables["DISPLAY"] = ":99";
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(300000))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " did not end within 5 minutes");
                }
                return new ProgramResult { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
            }
        }
    }
}
