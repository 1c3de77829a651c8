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
    }
}
