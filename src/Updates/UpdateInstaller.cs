/*
 * Finds the running player build, checks that its folder can be rewritten, verifies and unpacks a
 * downloaded archive, and hands the final swap to a generated script that runs after the game
 * quits. ForCurrentInstall yields the instance (null in the editor). CanWriteInstall is meant to
 * run before downloading. Extract unpacks into a folder and returns the build root, which
 * LaunchSwapHelper receives; the caller must then exit at once. Each generated script moves the
 * old build into BackupDir, moves the new one in, restores the old one if installing fails,
 * relaunches, and copies its log to LogFile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace HeadPoper.Updates
{
    /// <summary>Where the running build lives and how to swap it.</summary>
    public sealed class UpdateInstaller
    {
        /// <summary>Staging folder next to the executable (inside the install dir, same filesystem as the swap).</summary>
        public const string StagingFolder = ".hp-update";
        /// <summary>Backup folder next to the executable — the "roll back the update, play the old one" folder.</summary>
        public const string BackupFolder = ".hp-backup";
        /// <summary>
        /// Each script copies its log here when it finishes. The Windows script builds its skip
        /// list from these three constants, while the Linux script repeats the same names
        /// literally, so a rename has to touch both.
        /// </summary>
        public const string LogFile = ".hp-update.log";

        /// <summary>
        /// One of "windows", "linux" or "mac", as mapped by CurrentPlatform; anything other than
        /// windows and mac takes the Linux paths.
        /// </summary>
        public string Platform { get; }
        public string InstallDir { get; }
        /// <summary>
        /// On Windows and Linux this is a file name such as HeadPopper.exe, but on macOS it is the
        /// bundle directory name such as HeadPopper.app, which is why several checks switch between
        /// File.Exists and Directory.Exists.
        /// </summary>
        public string ExecutableName { get; }
        public string StagingDir => Path.Combine(InstallDir, StagingFolder);
        public string BackupDir => Path.Combine(InstallDir, BackupFolder);
        public bool IsWindows => Platform == "windows";
        public bool IsMac => Platform == "mac";

        UpdateInstaller(string platform, string installDir, string executableName)
        { Platform = platform; InstallDir = installDir; ExecutableName = executableName; }

        /// <summary>
        /// Returns null for the editor and for every platform other than the three desktop players,
        /// which makes ForCurrentInstall return null too.
        /// </summary>
        public static string CurrentPlatform()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer: return "windows";
                case RuntimePlatform.LinuxPlayer: return "linux";
                case RuntimePlatform.OSXPlayer: return "mac";
                default: return null;
            }
        }

        /// <summary>Null when running in the editor (there is nothing to update).</summary>
        public static UpdateInstaller ForCurrentInstall()
        {
            var platform = CurrentPlatform();
            if (platform == null) return null;
            var dataPath = Path.GetFullPath(Application.dataPath);
            if (platform == "mac")
            {
                // dataPath = .../X.app/Contents/Data
                var appDir = Path.GetDirectoryName(dataPath.TrimEnd('/'));
                // Two parent steps: for /Games/X.app/Contents, appDir is /Games/X.app and
                // installDir is /Games; if dataPath sits one level deeper, appDir lacks the .app
                // suffix and null is returned.
                var installDir = appDir == null ? null : Path.GetDirectoryName(appDir);
                if (installDir == null || !appDir.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
                // The bundle name becomes ExecutableName, so the macOS script moves the whole
                // bundle as one item.
                return new UpdateInstaller(platform, installDir, Path.GetFileName(appDir));
            }

            // dataPath = <ExeName>_Data, peers are <ExeName>.(exe|x86_64)
            var installDirLinux = Path.GetDirectoryName(dataPath);
            // For /games/hp/HeadPopper_Data the install dir is /games/hp, and the executable is
            // HeadPopper.exe on Windows or HeadPopper.x86_64 on Linux; a data folder not ending in
            // _Data (case-sensitive) returns null.
            var dataName = Path.GetFileName(dataPath);
            if (installDirLinux == null || !dataName.EndsWith("_Data", StringComparison.Ordinal)) return null;
            var exe = dataName.Substring(0, dataName.Length - "_Data".Length)
                + (platform == "windows" ? ".exe" : ".x86_64");
            return new UpdateInstaller(platform, installDirLinux, exe);
        }

        /// <summary>Can the game's directory be written (errors pre-empt the download instead of the swap)?</summary>
        public bool CanWriteInstall(out string reason)
        {
            // Every failure returns false with a user-facing reason, and any exception is reported
            // as a read-only folder.
            reason = null;
            try
            {
                // App Translocation runs a quarantined app from a read-only randomized mount, so
                // an install at that path can't be swapped.
                if (IsMac && InstallDir.Contains("/AppTranslocation/"))
                { reason = "Move HeadPopper to your Applications folder to enable automatic updates."; return false; }
                // A random name keeps the probe from colliding with a real file or a concurrent
                // check.
                var probe = Path.Combine(InstallDir, ".hp-write-test-" + Guid.NewGuid().ToString("N"));
                var exeExists = IsMac
                    ? Directory.Exists(Path.Combine(InstallDir, ExecutableName, "Contents", "MacOS"))
                    : File.Exists(Path.Combine(InstallDir, ExecutableName));
                if (!exeExists) { reason = "Executable not found next to the game data."; return false; }
                // Writing and deleting a real file is the actual test; an IOException or
                // UnauthorizedAccessException here lands in the catch.
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex) { reason = "The game folder is read-only (" + ex.GetType().Name + ")."; return false; }
        }

        /// <summary>
        /// Deletes the whole staging tree; failures are only logged, so a caller can't tell whether
        /// it is gone.
        /// </summary>
        public void CleanStaging()
        {
            try { if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true); }
            catch (Exception ex) { Debug.LogWarning("[HeadPoper] Update: couldn't remove " + StagingDir + ": " + ex.Message); }
        }

        /// <summary>
        /// Streams the file through SHA-256 with a 1 MB buffer and returns 64 lowercase hex
        /// characters, two per hash byte.
        /// </summary>
        public static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                var hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Extracts the archive (entries must stay inside <paramref name="destination"/>) and returns the
        /// directory that directly contains the game: the executable + *_Data for Windows/Linux, the *.app bundle for macOS.</summary>
        public string Extract(string archive, string destination)
        {
            // The destination is wiped recursively first, so files from an earlier attempt can't
            // mix with this archive; it must be a folder used for nothing else.
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            Directory.CreateDirectory(destination);

            // macOS always goes through ditto whatever the extension; elsewhere the suffix,
            // compared case-insensitively, picks zip or tar.gz/tgz.
            if (IsMac) ExtractDitto(archive, destination);
            else if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ExtractZip(archive, destination);
            else if (archive.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || archive.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
                ExtractTar(archive, destination);
            else throw new InvalidDataException("Unknown archive type: " + Path.GetFileName(archive));

            // Searches the destination and up to three levels below it, so archives that wrap the
            // build in one or more folders still work.
            var root = FindBuildRoot(destination, 3);
            if (root == null) throw new InvalidDataException("The archive doesn't contain " + ExecutableName + ".");
            // A second check that the build is complete: HeadPopper.exe needs HeadPopper_Data
            // beside it, and a bundle needs Contents/MacOS.
            var data = IsMac ? Path.Combine(root, ExecutableName, "Contents", "MacOS")
                : Path.Combine(root, Path.GetFileNameWithoutExtension(ExecutableName) + "_Data");
            if (!Directory.Exists(data)) throw new InvalidDataException("The archive is missing " + Path.GetFileName(data) + ".");
            return root;
        }

        static void ExtractZip(string archive, string destination)
        {
            // The trailing separator keeps the prefix test from accepting a sibling such as
            // /tmp/stage2 for /tmp/stage; an entry like ../x resolves outside root and throws.
            var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(archive))
                foreach (var entry in zip.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe path in archive: " + entry.FullName);
                    // Names ending in a slash are directory entries and carry no data.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    { Directory.CreateDirectory(target); continue; }
                    // Parents are created explicitly because archives need not contain separate
                    // directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
        }

        /// <summary>
        /// Runs ditto with -x -k to extract a PKZip archive; a non-zero exit code raises an
        /// IOException carrying ditto's stderr.
        /// </summary>
        static void ExtractDitto(string archive, string destination)
        {
            // ditto preserves the executable bits and the bundle symlinks Xcode builds contain.
            var start = new ProcessStartInfo(File.Exists("/usr/bin/ditto") ? "/usr/bin/ditto" : "ditto",
                "-x -k " + ShQuote(archive) + " " + ShQuote(destination))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(start))
            {
                if (p == null) throw new IOException("Couldn't start ditto.");
                // Standard output is drained in the background while standard error is read to the
                // end, so neither pipe can fill and stall ditto.
                p.StandardOutput.ReadToEndAsync();
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("ditto failed (" + p.ExitCode + "): " + err.Trim());
            }
        }

        static void ExtractTar(string archive, string destination)
        {
            // Prefers the usual absolute tar locations and falls back to a PATH lookup.
            var tar = File.Exists("/usr/bin/tar") ? "/usr/bin/tar" : File.Exists("/bin/tar") ? "/bin/tar" : "tar";
            // ArgumentList hands each value to tar unparsed, so spaces or quotes in the paths need
            // no escaping.
            var start = new ProcessStartInfo(tar)
            { ArgumentList = { "-xzf", archive, "-C", destination }, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(start))
            {
                if (p == null) throw new IOException("Couldn't start tar.");
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("tar failed (" + p.ExitCode + "): " + err.Trim());
            }
        }

        /// <summary>
        /// Depth-first: checks dir itself, then each subfolder with one less level; the first match
        /// in enumeration order wins, and on macOS the match is a bundle directory.
        /// </summary>
        string FindBuildRoot(string dir, int depth)
        {
            var exe = Path.Combine(dir, ExecutableName);
            if (IsMac ? Directory.Exists(exe) : File.Exists(exe)) return dir;
            if (depth <= 0) return null;
            foreach (var sub in Directory.GetDirectories(dir)) { var found = FindBuildRoot(sub, depth - 1); if (found != null) return found; }
            return null;
        }

        /// <summary>Launches an external helper script (NEVER from Unity Editor) that waits for this process to exit,
        /// moves the old install to .hp-backup, moves the staged build in, and relaunches the game with
        /// <paramref name="relaunchArgs"/>. The caller must quit right afterwards.</summary>
        public void LaunchSwapHelper(string newRoot, string oldVersion, string newVersion, IList<string> relaunchArgs)
        {
            // A fresh temp folder per launch holds the script and its update.log; the bash scripts
            // delete it after a successful swap.
            var scriptDir = Path.Combine(Path.GetTempPath(), "headpoper-update-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(scriptDir);
            // The script polls this process id and touches nothing until the game has exited.
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;

            ProcessStartInfo start;
            if (IsWindows)
            {
                var script = Path.Combine(scriptDir, "update.ps1");
                File.WriteAllText(script, WindowsScript(pid, newRoot, oldVersion, newVersion, relaunchArgs),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); // BOM: Windows PowerShell 5.1 reads ANSI without it
                // Uses Windows PowerShell from the system folder when present, otherwise relies on
                // PATH.
                var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                if (!File.Exists(powershell)) powershell = "powershell.exe";
                // ExecutionPolicy Bypass lets the unsigned generated script run; the script path
                // is wrapped in double quotes so spaces survive.
                start = new ProcessStartInfo(powershell,
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = scriptDir };
            }
            else
            {
                var script = Path.Combine(scriptDir, "update.sh");
                var text = IsMac
                    ? MacScript(pid, newRoot, oldVersion, newVersion, relaunchArgs)
                    : LinuxScript(pid, newRoot, oldVersion, newVersion, relaunchArgs);
                // Verbatim literals take the source file's line endings, so CRLF is normalized to
                // LF; no BOM is written because it would come before the shebang.
                File.WriteAllText(script, text.Replace("\r\n", "\n"), new UTF8Encoding(false));
                // setsid and nohup detach the script from the game's session and hangup signal,
                // and the trailing & lets bash -c return at once; where setsid is missing, only
                // nohup is used.
                var cmd = "if command -v setsid >/dev/null 2>&1; then setsid nohup bash " + ShQuote(script)
                    + " >/dev/null 2>&1 < /dev/null & else nohup bash " + ShQuote(script) + " >/dev/null 2>&1 < /dev/null & fi";
                start = new ProcessStartInfo("/bin/bash")
                { ArgumentList = { "-c", cmd }, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = scriptDir };
            }

            // A null process is treated as failure; once this returns the caller must quit,
            // because the script waits for this PID.
            if (Process.Start(start) == null) throw new IOException("Couldn't start the updater.");
            Debug.Log("[HeadPoper] Update: helper started (" + scriptDir + ").");
        }

        /// <summary>
        /// Each relaunch argument is single-quoted and prefixed with a space, so it can be appended
        /// straight after "./$EXE" in launch.
        /// </summary>
        string LinuxScript(int pid, string newRoot, string oldVersion, string newVersion, IList<string> args)
        {
            var launchArgs = new StringBuilder();
            for (var i = 0; i < args.Count; i++) launchArgs.Append(' ').Append(ShQuote(args[i]));
            // In the generated bash, doubled quotes in the verbatim literal become single quotes,
            // and every C# value is inserted through ShQuote. It polls the PID 600 times at 0.1 s
            // (60 s) and aborts if the game is still alive. It then moves every top-level entry
            // into the backup, hidden ones included via dotglob, except the staging, backup and
            // log entries, writes VERSION, and moves the new entries in while recording them. On
            // any failed move it removes the recorded entries and restores backups whose names are
            // free, then relaunches.
            return
@"#!/usr/bin/env bash
# HeadPopper updater (generated by the game). Waits for the game to exit, swaps the install, relaunches.
set -u
GAME_PID=" + pid + @"
INSTALL=" + ShQuote(InstallDir) + @"
NEW=" + ShQuote(newRoot) + @"
STAGING=" + ShQuote(StagingDir) + @"
BACKUP=" + ShQuote(BackupDir) + @"
EXE=" + ShQuote(ExecutableName) + @"
OLD_VERSION=" + ShQuote(oldVersion) + @"
NEW_VERSION=" + ShQuote(newVersion) + @"
LOG=""$(dirname ""$0"")/update.log""
log() { echo ""$(date '+%F %T') $*"" >> ""$LOG""; }
finish() { cp -f ""$LOG"" ""$INSTALL/.hp-update.log"" 2>/dev/null; }
launch() {
  cd ""$INSTALL"" || exit 1
  chmod +x ""./$EXE"" 2>/dev/null
  if command -v setsid >/dev/null 2>&1; then setsid nohup ""./$EXE""" + launchArgs + @" >/dev/null 2>&1 < /dev/null &
  else nohup ""./$EXE""" + launchArgs + @" >/dev/null 2>&1 < /dev/null & fi
}
shopt -s dotglob nullglob
log ""update $OLD_VERSION -> $NEW_VERSION in $INSTALL""

for _ in $(seq 1 600); do kill -0 ""$GAME_PID"" 2>/dev/null || break; sleep 0.1; done
if kill -0 ""$GAME_PID"" 2>/dev/null; then log ""game (pid $GAME_PID) did not exit; aborting""; finish; exit 1; fi
sleep 0.3

MOVED_NEW=()
rollback() {
  log ""FAILED: $1 - rolling back""
  for n in ${MOVED_NEW[@]+""${MOVED_NEW[@]}""}; do rm -rf -- ""$INSTALL/$n""; done
  for e in ""$BACKUP""/*; do
    n=""$(basename ""$e"")""
    [ ""$n"" = VERSION ] && continue
    [ -e ""$INSTALL/$n"" ] || mv -- ""$e"" ""$INSTALL/"" || log ""could not restore $n""
  done
  launch; finish; exit 1
}

rm -rf -- ""$BACKUP"" && mkdir -p -- ""$BACKUP"" || { log ""cannot create backup folder""; launch; finish; exit 1; }
for e in ""$INSTALL""/*; do
  n=""$(basename ""$e"")""
  case ""$n"" in .hp-update|.hp-backup|.hp-update.log) continue ;; esac
  mv -- ""$e"" ""$BACKUP/"" || rollback ""backing up $n""
done
echo ""$OLD_VERSION"" > ""$BACKUP/VERSION""
for e in ""$NEW""/*; do
  n=""$(basename ""$e"")""
  mv -- ""$e"" ""$INSTALL/"" || rollback ""installing $n""
  MOVED_NEW+=(""$n"")
done
[ -f ""$INSTALL/$EXE"" ] || rollback ""new executable missing""
chmod +x ""$INSTALL/$EXE"" ""$INSTALL""/*.so 2>/dev/null
rm -rf -- ""$STAGING""
log ""installed $NEW_VERSION (previous version kept in $BACKUP)""
launch
finish
rm -rf -- ""$(dirname ""$0"")""
exit 0
";
        }

        /// <summary>
        /// Relaunch arguments follow --args so open passes them to the app; with no arguments
        /// nothing is appended.
        /// </summary>
        string MacScript(int pid, string newRoot, string oldVersion, string newVersion, IList<string> args)
        {
            var launchArgs = new StringBuilder();
            for (var i = 0; i < args.Count; i++) launchArgs.Append(' ').Append(ShQuote(args[i]));
            var launchCmd = args.Count > 0 ? " --args" + launchArgs : string.Empty;
            // The generated bash for the bundle waits like the Linux script and checks that the
            // new bundle exists before touching anything. It moves the old bundle into the backup;
            // if moving the new one in fails, it removes any partial copy and moves the old bundle
            // back. After success it strips the quarantine attribute recursively, marks the
            // Contents/MacOS binaries executable, and relaunches with open -n, which starts a new
            // instance.
            return
@"#!/bin/bash
# HeadPopper updater for macOS (generated by the game). Waits for the game to exit, swaps the .app bundle, relaunches.
set -u
GAME_PID=" + pid + @"
INSTALL=" + ShQuote(InstallDir) + @"
APP=" + ShQuote(ExecutableName) + @"
NEW=" + ShQuote(newRoot) + @"
STAGING=" + ShQuote(StagingDir) + @"
BACKUP=" + ShQuote(BackupDir) + @"
OLD_VERSION=" + ShQuote(oldVersion) + @"
NEW_VERSION=" + ShQuote(newVersion) + @"
LOG=""$(dirname ""$0"")/update.log""
log() { echo ""$(date '+%F %T') $*"" >> ""$LOG""; }
finish() { cp -f ""$LOG"" ""$INSTALL/.hp-update.log"" 2>/dev/null; }
launch() { /usr/bin/open -n ""$INSTALL/$APP""" + launchCmd + @" >/dev/null 2>&1 || log ""could not relaunch""; }
log ""update $OLD_VERSION -> $NEW_VERSION: $INSTALL/$APP""

for _ in $(seq 1 600); do kill -0 ""$GAME_PID"" 2>/dev/null || break; sleep 0.1; done
if kill -0 ""$GAME_PID"" 2>/dev/null; then log ""game (pid $GAME_PID) did not exit; aborting""; finish; exit 1; fi
sleep 0.3

[ -d ""$NEW/$APP"" ] || { log ""FAILED: new bundle missing""; launch; finish; exit 1; }
rm -rf -- ""$BACKUP"" && mkdir -p -- ""$BACKUP"" || { log ""cannot create backup folder""; launch; finish; exit 1; }
mv -- ""$INSTALL/$APP"" ""$BACKUP/"" || { log ""FAILED: backing up $APP""; launch; finish; exit 1; }
echo ""$OLD_VERSION"" > ""$BACKUP/VERSION""
if ! mv -- ""$NEW/$APP"" ""$INSTALL/""; then
  log ""FAILED: installing $APP - rolling back""
  rm -rf -- ""$INSTALL/$APP""
  mv -- ""$BACKUP/$APP"" ""$INSTALL/"" || log ""could not restore $APP""
  launch; finish; exit 1
fi
/usr/bin/xattr -dr com.apple.quarantine ""$INSTALL/$APP"" 2>/dev/null
chmod +x ""$INSTALL/$APP/Contents/MacOS/""* 2>/dev/null
rm -rf -- ""$STAGING""
log ""installed $NEW_VERSION (previous version kept in $BACKUP)""
launch
finish
rm -rf -- ""$(dirname ""$0"")""
exit 0
";
        }

        /// <summary>
        /// The arguments are joined with Windows quoting and then wrapped with PsQuote, so the
        /// script gets one literal string for ProcessStartInfo.Arguments.
        /// </summary>
        string WindowsScript(int pid, string newRoot, string oldVersion, string newVersion, IList<string> args)
        {
            var argLine = WindowsCommandLine(args);
            // In the generated PowerShell, ErrorActionPreference Stop turns cmdlet errors into
            // exceptions caught by the rollback block. It waits up to 60 s for the game, pauses
            // 500 ms, and moves each item with Move-Retry: up to 80 tries 250 ms apart, about 20 s
            // per item. Entries named in $skip stay put. On failure it removes moved new items,
            // moves back any backup entry whose name is free, relaunches and exits 1. This
            // script's folder is not removed.
            return
@"# HeadPopper updater (generated by the game). Waits for the game to exit, swaps the install, relaunches.
$ErrorActionPreference = 'Stop'
$gamePid = " + pid + @"
$install = " + PsQuote(InstallDir) + @"
$new = " + PsQuote(newRoot) + @"
$staging = " + PsQuote(StagingDir) + @"
$backup = " + PsQuote(BackupDir) + @"
$exe = " + PsQuote(ExecutableName) + @"
$argLine = " + PsQuote(argLine) + @"
$oldVersion = " + PsQuote(oldVersion) + @"
$newVersion = " + PsQuote(newVersion) + @"
$skip = @(" + PsQuote(StagingFolder) + ", " + PsQuote(BackupFolder) + ", " + PsQuote(LogFile) + @")
$log = Join-Path $PSScriptRoot 'update.log'

function Log([string]$m) { Add-Content -LiteralPath $log -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $m) }
function Finish { try { Copy-Item -LiteralPath $log -Destination (Join-Path $install " + PsQuote(LogFile) + @") -Force } catch {} }
# Process.Start rather than Start-Process: Start-Process treats [ ] in paths as wildcards.
function Launch {
  try {
    $psi = New-Object System.Diagnostics.ProcessStartInfo
    $psi.FileName = Join-Path $install $exe
    $psi.Arguments = $argLine
    $psi.WorkingDirectory = $install
    $psi.UseShellExecute = $true
    [void][System.Diagnostics.Process]::Start($psi)
  } catch { Log ('could not relaunch: ' + $_.Exception.Message) }
}
# Moves with retries: antivirus scanners and Explorer can hold files for a moment after the game exits.
function Move-Retry([string]$src, [string]$dstDir) {
  for ($i = 0; $i -lt 80; $i++) {
    try { Move-Item -LiteralPath $src -Destination $dstDir -Force; return } catch { Start-Sleep -Milliseconds 250 }
  }
  throw ('could not move ' + $src)
}

Log ""update $oldVersion -> $newVersion in $install""
try { Wait-Process -Id $gamePid -Timeout 60 -ErrorAction SilentlyContinue } catch {}
if (Get-Process -Id $gamePid -ErrorAction SilentlyContinue) { Log 'game did not exit; aborting'; Finish; exit 1 }
Start-Sleep -Milliseconds 500

$movedNew = New-Object System.Collections.Generic.List[string]
try {
  if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Recurse -Force }
  [void][System.IO.Directory]::CreateDirectory($backup)
  foreach ($e in @(Get-ChildItem -LiteralPath $install -Force)) {
    if ($skip -contains $e.Name) { continue }
    Move-Retry $e.FullName $backup
  }
  Set-Content -LiteralPath (Join-Path $backup 'VERSION') -Value $oldVersion
  foreach ($e in @(Get-ChildItem -LiteralPath $new -Force)) {
    Move-Retry $e.FullName $install
    $movedNew.Add($e.Name)
  }
  if (-not (Test-Path -LiteralPath (Join-Path $install $exe))) { throw 'new executable missing' }
} catch {
  Log ('FAILED: ' + $_.Exception.Message + ' - rolling back')
  foreach ($n in $movedNew) { try { Remove-Item -LiteralPath (Join-Path $install $n) -Recurse -Force } catch { Log ('could not remove ' + $n) } }
  foreach ($e in @(Get-ChildItem -LiteralPath $backup -Force -ErrorAction SilentlyContinue)) {
    if ($e.Name -eq 'VERSION') { continue }
    if (-not (Test-Path -LiteralPath (Join-Path $install $e.Name))) { try { Move-Retry $e.FullName $install } catch { Log ('could not restore ' + $e.Name) } }
  }
  try { Launch } catch {}
  Finish
  exit 1
}
try { Remove-Item -LiteralPath $staging -Recurse -Force } catch { Log 'could not remove staging folder' }
Log ""installed $newVersion (previous version kept in $backup)""
Launch
Finish
exit 0
";
        }

        /// <summary>bash single-quote escaping.</summary>
        public static string ShQuote(string s) => "'" + (s ?? string.Empty).Replace("'", "'\\''") + "'";
        /// <summary>PowerShell single-quote escaping.</summary>
        public static string PsQuote(string s) => "'" + (s ?? string.Empty).Replace("'", "''") + "'";

        /// <summary>Windows command-line quoting (CommandLineToArgvW rules).</summary>
        public static string WindowsCommandLine(IList<string> args)
        {
            // Follows CommandLineToArgvW rules: an argument without space, tab or quote is copied
            // as is, and an empty one becomes a pair of quotes.
            var sb = new StringBuilder();
            for (var i = 0; i < args.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                var a = args[i] ?? string.Empty;
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
                sb.Append('"');
                // Backslashes are only special before a quote, so they are counted and emitted
                // once the next character is known.
                var backslashes = 0;
                foreach (var c in a)
                {
                    if (c == '\\') { backslashes++; continue; }
                    // n backslashes before a quote become 2n+1 so the quote stays literal; for
                    // example a\"b is written as "a\\\"b".
                    if (c == '"') sb.Append('\\', backslashes * 2 + 1);
                    else sb.Append('\\', backslashes);
                    backslashes = 0;
                    sb.Append(c);
                }
                // Trailing backslashes are doubled so the closing quote isn't escaped: C:\my dir\
                // becomes "C:\my dir\\".
                sb.Append('\\', backslashes * 2).Append('"');
            }
            return sb.ToString();
        }
    }
}
