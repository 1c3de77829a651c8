using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace HeadPoper.Tests
{
    /// <summary>Starts the game the way the README does (the runner), in a scratch data folder.</summary>
    public sealed class GameRun
    {
        public int ExitCode;
        public string Output;
        public string DataDir;

        /// <summary>Runs the game with frames of 20 ms; a null dataDir gets a new scratch folder.</summary>
        public static GameRun Start(string dataDir, params string[] args)
        {
            dataDir ??= Directory.CreateTempSubdirectory("hp-test-").FullName;
            string runner = Path.Combine(AppContext.BaseDirectory, "HeadshotTrainer.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { runner, "--data", dataDir, "--dt", "0.02" }.Concat(args)) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return new GameRun { ExitCode = p.ExitCode, Output = output + err.Result, DataDir = dataDir };
        }

        /// <summary>Runs the game playing an input script (run/InputScript.cs lists the commands).</summary>
        public static GameRun Play(string dataDir, string script, params string[] args)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, script);
            return Start(dataDir, new[] { "--input", file }.Concat(args).ToArray());
        }

        /// <summary>The text of the last screen print.</summary>
        public string LastScreen
        {
            get
            {
                int start = Output.LastIndexOf("[Screen]", StringComparison.Ordinal);
                int end = Output.IndexOf("[/Screen]", Math.Max(0, start), StringComparison.Ordinal);
                return start < 0 || end < 0 ? string.Empty : Output.Substring(start, end - start);
            }
        }
    }
}
