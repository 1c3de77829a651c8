using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using UnityEngine;
using UnityEngine.Networking;

namespace HeadPoper.Updates
{
    /// <summary>
    /// Self-updater installed by <see cref="UpdateModule"/>. It polls the release
    /// manifest, compares its version with the running build's, and when a newer one
    /// is published it can download the platform's package, verify it against the
    /// published SHA-256, unpack it into a staging folder, and hand it to a swap
    /// helper before quitting so the new build can take over.
    ///
    /// The manifest also carries a download page link used when an in-place
    /// install isn't possible. Watchers follow <see cref="Changed"/>.
    /// </summary>
    public sealed class UpdateService : MonoBehaviour
    {
        /// <summary>The public manifest endpoint.</summary>
        public const string DefaultManifestUrl = "https://updates.example/latest.json";
        /// <summary>Second address tried when the first can't be reached or returns an invalid manifest.</summary>
        public const string FallbackManifestUrl = "https://updates-mirror.example/latest.json";
        /// <summary>Command-line switch that turns updates off for a run.</summary>
        public const string DisableArgument = "-noupdate";
        /// <summary>Command-line switch that overrides the manifest address.</summary>
        public const string UrlArgument = "-updateUrl";

        /// <summary>Re-check interval once the player is back on the menu (seconds).</summary>
        private const float AutoCheckIntervalSeconds = 600f;
        /// <summary>Short enough that a menu with no connection stops waiting.</summary>
        private const int CheckTimeoutSeconds = 10;
        /// <summary>How long after boot to look for an update.</summary>
        private const float BootCheckDelaySeconds = 1.5f;

        /// <summary>
        /// Set in Initialize and cleared in OnDestroy only while it still points at this object, so
        /// a second instance being destroyed can't clear the live one.
        /// </summary>
        private static UpdateService _instance;

        private UpdateInstaller _installer;
        /// <summary>
        /// Negative infinity means no check has run yet. The menu interval test then always passes,
        /// because any time minus negative infinity exceeds 600.
        /// </summary>
        private float _lastCheck = float.NegativeInfinity;
        private string _manifestUrl;
        /// <summary>
        /// With a -updateUrl override this holds only that address, and no fallback is tried.
        /// </summary>
        private string[] _manifestUrls;
        private Coroutine _check;
        private UnityWebRequest _download;
        /// <summary>
        /// Set by Cancel and read once the download and once the hashing have finished. BeginUpdate
        /// resets it for each run.
        /// </summary>
        private bool _cancel;

        /// <summary>Current stage of the check / download / install cycle.</summary>
        public UpdateState State { get; private set; } = UpdateState.Idle;

        /// <summary>Why the service gave up without updating (editor, -noupdate, unsupported platform).</summary>
        public string DisabledReason { get; private set; }

        /// <summary>The last error, set when <see cref="UpdateState.Failed"/>.</summary>
        public string Error { get; private set; }

        /// <summary>Newest release the manifest advertised, or null when up to date / unknown.</summary>
        public UpdateManifest Latest { get; private set; }

        /// <summary>The package selected for this platform from <see cref="Latest"/>.</summary>
        public UpdateFile LatestFile { get; private set; }

        /// <summary>Download progress in 0..1.</summary>
        public float Progress { get; private set; }

        /// <summary>Bytes received so far during a download (0 outside one).</summary>
        public long DownloadedBytes { get; private set; }

        /// <summary>The running instance, or null before it is created.</summary>
        public static UpdateService Current => _instance;

        /// <summary>The build's version, as Unity's versioning exports it (PlayerSettings.bundleVersion).</summary>
        public static string CurrentVersion => Application.version;

        /// <summary>True once a newer release has been seen in the manifest.</summary>
        public bool UpdateKnown => Latest != null;

        /// <summary>True while a download, verification, install or restart is under way.</summary>
        public bool IsBusy => State == UpdateState.Downloading || State == UpdateState.Verifying
                              || State == UpdateState.Installing || State == UpdateState.Restarting;

        /// <summary>True when the install can be swapped in place; otherwise the download page is opened.</summary>
        public bool CanInstallInPlace => _installer != null && LatestFile != null;

        internal static UpdateService Create(AppServices app)
        {
            var service = app.CreateSystemObject("UpdateService").AddComponent<UpdateService>();
            service.Initialize();
            return service;
        }

        private void Initialize()
        {
            _instance = this;

            var urlOverride = ArgValue(UrlArgument);
            // The override replaces both the default and the fallback address.
            _manifestUrls = urlOverride != null
                ? new[] { urlOverride }
                : new[] { DefaultManifestUrl, FallbackManifestUrl };
            // Later set to whichever address answered. Relative package links resolve against it,
            // and it supplies the site root for the download page.
            _manifestUrl = _manifestUrls[0];

            if (Application.isEditor)
            {
                Disable("Updates are disabled in the editor.");
            }
            else if (HasArg(DisableArgument))
            {
                Disable("Updates are disabled (-noupdate).");
            }
            else if (UpdateInstaller.CurrentPlatform() == null)
            {
                // No known package for this platform, so an install could never succeed.
                Disable("Automatic updates aren't available on this platform.");
            }
            else
            {
                _installer = UpdateInstaller.ForCurrentInstall();
                if (_installer == null)
                {
                    Disable("Couldn't locate the game folder.");
                }
                else
                {
                    // Removes staging left by an earlier run before anything new is written there.
                    _installer.CleanStaging();
                }
            }

            // Subscribed even when disabled. CheckNow returns early in that state, so menu visits
            // then do nothing.
            GameEvents.FlowStateChanged += OnFlowStateChanged;
        }

        private IEnumerator Start()
        {
            // Start runs as a coroutine, so a disabled service never schedules the boot check.
            if (State == UpdateState.Disabled)
            {
                yield break;
            }

            yield return new WaitForSecondsRealtime(BootCheckDelaySeconds);
            // A main-menu check during the boot delay has already set _lastCheck, so this avoids a
            // second request.
            if (float.IsNegativeInfinity(_lastCheck))
            {
                CheckNow(manual: false);
            }
        }

        private void OnDestroy()
        {
            GameEvents.FlowStateChanged -= OnFlowStateChanged;
            if (_download != null)
            {
                _download.Abort();
            }
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }

        private void OnFlowStateChanged(FlowState state)
        {
            // Fires on entering the menu only when the last check began more than 600 s ago.
            if (state == FlowState.MainMenu
                && Time.realtimeSinceStartup - _lastCheck > AutoCheckIntervalSeconds)
            {
                CheckNow(manual: false);
            }
        }

        private void Disable(string reason)
        {
            DisabledReason = reason;
            SetState(UpdateState.Disabled);
            Debug.Log("[HeadPoper] Update: " + reason);
        }

        // ------------------------------------------------------------ manifest

        /// <summary>Asks the server for the latest manifest; reports <see cref="UpdateState.Available"/> /
        /// <see cref="UpdateState.UpToDate"/> / <see cref="UpdateState.Failed"/>.</summary>
        public void CheckNow(bool manual)
        {
            // _check stops overlapping checks. A check is also refused while an update is running.
            if (State == UpdateState.Disabled || IsBusy || _check != null)
            {
                return;
            }
            _check = StartCoroutine(CheckRoutine(manual));
        }

        private IEnumerator CheckRoutine(bool manual)
        {
            // Stamped at the start, so a failed check also restarts the 600 s interval.
            _lastCheck = Time.realtimeSinceStartup;
            var before = State;
            // A background poll leaves Available, UpToDate or Failed showing instead of switching
            // to Checking.
            if (manual || before == UpdateState.Idle)
            {
                SetState(UpdateState.Checking);
            }

            UpdateManifest manifest = null;
            string error = null;
            // Addresses are tried in order, and the first valid manifest ends the loop. If all
            // fail, error holds the last attempt's message.
            for (var attempt = 0; attempt < _manifestUrls.Length; attempt++)
            {
                var url = _manifestUrls[attempt];
                manifest = null;
                error = null;

                using (var req = UnityWebRequest.Get(CacheBusted(url)))
                {
                    req.timeout = CheckTimeoutSeconds;
                    Secure(req);
                    yield return req.SendWebRequest();

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        error = "Couldn't reach the update server.";
                    }
                    else
                    {
                        try { manifest = JsonUtility.FromJson<UpdateManifest>(req.downloadHandler.text); }
                        catch (Exception) { manifest = null; }

                        // A manifest whose version doesn't parse counts as invalid, so the next
                        // address is tried.
                        if (manifest == null || !SemVer.TryParse(manifest.version, out _))
                        {
                            error = "The update server sent an invalid manifest.";
                        }
                    }

                    if (error != null)
                    {
                        // For a transport failure req.error is logged. For a bad manifest it is
                        // null and our own message is used.
                        Debug.Log($"[HeadPoper] Update: check failed ({url}): {req.error ?? error}");
                    }
                }

                if (error == null)
                {
                    _manifestUrl = url;
                    break;
                }
            }

            // Cleared before any state change, so a Changed handler can start another check.
            _check = null;
            // A download started while this check was running now owns State, so the result is
            // dropped.
            if (IsBusy)
            {
                yield break;
            }
            if (error != null)
            {
                // A background failure keeps the previous Error. Only a manual check reports its
                // own.
                Error = manual ? error : Error;
                if (Latest != null)
                {
                    // Keep the last known answer on screen; a failed background poll shouldn't flip it.
                    SetState(UpdateState.Available);
                }
                else
                {
                    // A failed background poll restores the state it found and never leaves the
                    // service in Checking.
                    SetState(manual ? UpdateState.Failed : (before == UpdateState.Checking ? UpdateState.Idle : before));
                }
                yield break;
            }

            // Already validated above, so the parse result is ignored.
            SemVer.TryParse(manifest.version, out var advertised);
            var current = SemVer.TryParse(CurrentVersion, out var running);
            // If the running version doesn't parse, any valid manifest is treated as newer.
            if (!current || advertised > running)
            {
                Latest = manifest;
                // May be null when the release has no package for this platform. BeginUpdate then
                // opens the download page.
                LatestFile = manifest.FileFor(UpdateInstaller.CurrentPlatform());
                Error = null;
                Debug.Log($"[HeadPoper] Update: v{manifest.version} available (running v{CurrentVersion}).");
                SetState(UpdateState.Available);
            }
            else
            {
                Latest = null;
                LatestFile = null;
                Error = null;
                Debug.Log($"[HeadPoper] Update: up to date (v{CurrentVersion}, latest v{manifest.version}).");
                SetState(UpdateState.UpToDate);
            }
        }

        // ------------------------------------------------------------ update

        /// <summary>Downloads the platform package, verifies it and installs it in the background. The
        /// player stays in the game until the new build is ready; when no in-place install is possible,
        /// this opens the download page instead.</summary>
        public void BeginUpdate()
        {
            if (Latest == null || IsBusy)
            {
                return;
            }
            if (_installer == null || LatestFile == null)
            {
                OpenDownloadPage();
                return;
            }
            // Checked before downloading, so nothing is fetched that couldn't be installed.
            if (!_installer.CanWriteInstall(out var reason))
            {
                Debug.Log($"[HeadPoper] Update: {reason} Opening the download page.");
                Fail("Can't write to the game folder, so the download page was opened instead.");
                OpenDownloadPage();
                return;
            }

            // A previous Cancel left this true.
            _cancel = false;
            StartCoroutine(UpdateRoutine(Latest, LatestFile));
        }

        /// <summary>Stops a download in flight and returns to the previous state.</summary>
        public void Cancel()
        {
            // Only downloading and verifying can be cancelled. Once unpacking starts the run goes
            // to completion or failure.
            if (State != UpdateState.Downloading && State != UpdateState.Verifying)
            {
                return;
            }
            _cancel = true;
            if (_download != null)
            {
                // Aborting completes the request and ends the wait loop. removeFileOnAbort deletes
                // the partial file.
                _download.Abort();
            }
        }

        /// <summary>Opens the release page in the browser (the manifest's "page", or the site root).</summary>
        public void OpenDownloadPage()
        {
            var url = Latest != null && !string.IsNullOrEmpty(Latest.page)
                ? Latest.page
                : SiteRoot(_manifestUrl);
            if (!string.IsNullOrEmpty(url))
            {
                Application.OpenURL(url);
            }
        }

        private IEnumerator UpdateRoutine(UpdateManifest manifest, UpdateFile file)
        {
            string archiveUrl, extractDir;
            try
            {
                // file.url is preferred over file.file, and either may be relative to the manifest
                // address. A manifest at /rel/latest.json with "game.zip" gives /rel/game.zip on
                // the same host.
                archiveUrl = new Uri(new Uri(_manifestUrl), file.url ?? file.file).AbsoluteUri;
                // Checked after resolving, so absolute links from the manifest are held to the
                // same scheme rule.
                if (!IsAllowedUrl(new Uri(archiveUrl)))
                {
                    throw new InvalidDataException("insecure download URL");
                }
            }
            catch (Exception ex)
            {
                Fail("The update has an invalid download link.");
                Debug.LogWarning($"[HeadPoper] Update: bad file URL '{file.url}': {ex.Message}");
                yield break;
            }
            // Emptied first, so files from an earlier attempt don't mix with this download.
            _installer.CleanStaging();
            var staging = _installer.StagingDir;
            var archivePath = Path.Combine(staging, SafeFileName(file.file, archiveUrl));
            try { Directory.CreateDirectory(staging); }
            catch (Exception ex)
            {
                Fail("Couldn't create the update folder.");
                Debug.LogWarning($"[HeadPoper] Update: {ex.Message}");
                yield break;
            }

            Progress = 0f; DownloadedBytes = 0L;
            SetState(UpdateState.Downloading);
            Debug.Log($"[HeadPoper] Update: downloading {archiveUrl}");

            string downloadError = null;
            // Kept in a field so Cancel and OnDestroy can abort it.
            using (_download = new UnityWebRequest(archiveUrl, UnityWebRequest.kHttpVerbGET))
            {
                _download.downloadHandler = new DownloadHandlerFile(archivePath) { removeFileOnAbort = true };
                Secure(_download);
                var op = _download.SendWebRequest();
                var lastNotify = 0f;
                while (!op.isDone)
                {
                    // Progress notifications are throttled to a few per second.
                    if (Time.unscaledTime - lastNotify > 0.1f)
                    {
                        lastNotify = Time.unscaledTime;
                        Progress = _download.downloadProgress;
                        DownloadedBytes = (long)_download.downloadedBytes;
                        Changed?.Invoke();
                    }
                    yield return null;
                }
                // A cancelled request also reports failure, so the cancel flag is checked first
                // and a cancel is not reported as an error.
                if (!_cancel && _download.result != UnityWebRequest.Result.Success)
                {
                    downloadError = _download.error;
                }
            }
            // Cleared once disposed, so a later Cancel or OnDestroy won't touch a disposed
            // request.
            _download = null;

            if (_cancel) { Cancelled(); yield break; }
            if (downloadError != null)
            {
                Fail("Download failed: " + downloadError);
                yield break;
            }

            Progress = 1f;
            SetState(UpdateState.Verifying);
            var actualSize = new FileInfo(archivePath).Length;
            // A size of zero or less means the manifest gave none. The checksum is still enforced.
            if (file.size > 0 && actualSize != file.size)
            {
                Fail($"Download incomplete ({actualSize} of {file.size} bytes).");
                yield break;
            }
            // Hashing runs off the main thread and is polled once per frame, so frames keep
            // running during it.
            var hashing = Task.Run(() => UpdateInstaller.Sha256(archivePath));
            while (!hashing.IsCompleted)
            {
                yield return null;
            }
            // Cancel during Verifying has no request to abort, so the flag takes effect only after
            // hashing finishes.
            if (_cancel) { Cancelled(); yield break; }
            // Case is ignored for the hex digest, and whitespace around the manifest value is
            // trimmed. A missing sha256 is compared as an empty string.
            if (hashing.IsFaulted
                || !string.Equals(hashing.Result, (file.sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Fail("The download was corrupted (checksum mismatch). Try again.");
                Debug.LogWarning($"[HeadPoper] Update: sha256 {(hashing.IsFaulted ? hashing.Exception?.GetBaseException().Message : hashing.Result)} != {file.sha256}");
                yield break;
            }

            SetState(UpdateState.Installing);
            // The build unpacks inside staging, so CleanStaging removes it along with the archive.
            extractDir = Path.Combine(staging, "build");
            var extracting = Task.Run(() => _installer.Extract(archivePath, extractDir));
            while (!extracting.IsCompleted)
            {
                yield return null;
            }
            if (extracting.IsFaulted)
            {
                Fail("Couldn't unpack the update.");
                Debug.LogWarning("[HeadPoper] Update: extract failed: " + extracting.Exception?.GetBaseException());
                yield break;
            }

            try
            {
                // The archive is not needed once unpacked. If launching throws, Fail cleans
                // staging.
                File.Delete(archivePath);
                _installer.LaunchSwapHelper(extracting.Result, CurrentVersion, manifest.version, RelaunchArguments());
            }
            catch (Exception ex)
            {
                Fail("Couldn't start the updater.");
                Debug.LogWarning("[HeadPoper] Update: " + ex);
                yield break;
            }

            // From here Fail no longer cleans staging, so the unpacked build the helper uses is
            // left in place.
            SetState(UpdateState.Restarting);
            Debug.Log($"[HeadPoper] Update: restarting into v{manifest.version}.");
            // Leaves Restarting visible for 0.8 s before the game quits.
            yield return new WaitForSecondsRealtime(0.8f);
            GameFlow.Quit();
        }

        private void Cancelled()
        {
            _installer.CleanStaging();
            Progress = 0f;
            Error = null;
            Debug.Log("[HeadPoper] Update: cancelled.");
            SetState(UpdateState.Available);
        }

        private void Fail(string message)
        {
            // The Restarting check keeps the staged build alive for the swap helper.
            if (_installer != null && State != UpdateState.Restarting)
            {
                _installer.CleanStaging();
            }
            Error = message;
            Progress = 0f;
            Debug.LogWarning("[HeadPoper] Update failed: " + message);
            SetState(UpdateState.Failed);
        }

        /// <summary>
        /// Every call notifies watchers, even when the state is unchanged.
        /// </summary>
        private void SetState(UpdateState state)
        {
            State = state;
            Changed?.Invoke();
        }

        // ------------------------------------------------------------ helpers

        /// <summary>Watchers subscribe here; called on the main thread whenever the state, progress or manifest moves.</summary>
        public static event Action Changed;

        private static void Secure(UnityWebRequest req)
        {
            // Only loopback requests get the custom handler. All other addresses use the default
            // validation.
            if (Uri.TryCreate(req.url, UriKind.Absolute, out var uri) && uri.IsLoopback)
            {
                req.certificateHandler = new LoopbackCertificateHandler();
                req.disposeCertificateHandlerOnDispose = true;
            }
        }

        /// <summary>HTTPS is required. HTTP is accepted only for a loopback preview.</summary>
        private static bool IsAllowedUrl(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps
                   || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        }

        private sealed class LoopbackCertificateHandler : CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData) => true;
        }

        /// <summary>A per-minute query string so a cache doesn't hand back a stale manifest.</summary>
        private static string CacheBusted(string url)
        {
            // Ticks divided by 600,000,000 count whole minutes (10,000,000 ticks per second × 60).
            // Requests within the same minute share a URL, and "&" is used when a query string is
            // already present.
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + (DateTime.UtcNow.Ticks / 600000000L);
        }

        /// <summary>scheme://host[:port]/ of the manifest URL, used as a fallback download page.</summary>
        private static string SiteRoot(string manifestUrl)
        {
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri))
            {
                return null;
            }
            // Keeps scheme, host and port, and drops the path and query.
            return uri.GetLeftPart(UriPartial.Authority) + "/";
        }

        /// <summary>File name safe to write into the staging folder, derived from the manifest entry.</summary>
        private static string SafeFileName(string name, string url)
        {
            if (string.IsNullOrEmpty(name))
            {
                // With no name in the manifest, the last segment of the URL path is used.
                name = Path.GetFileName(new Uri(url).AbsolutePath);
            }
            // Drops any directory part, so "../x.zip" becomes "x.zip" inside staging.
            name = Path.GetFileName(name);
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            // Used when nothing is left, for example for a URL ending in "/".
            return string.IsNullOrEmpty(name) ? "update.bin" : name;
        }

        /// <summary>The current command line minus the executable path, handed on to the relaunched build.</summary>
        private static List<string> RelaunchArguments()
        {
            var all = Environment.GetCommandLineArgs();
            // Math.Max guards against an empty argument array.
            var list = new List<string>(Math.Max(0, all.Length - 1));
            for (var i = 1; i < all.Length; i++)
            {
                list.Add(all[i]);
            }
            return list;
        }

        private static bool HasArg(string name)
        {
            foreach (var a in Environment.GetCommandLineArgs())
            {
                if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string ArgValue(string name)
        {
            var all = Environment.GetCommandLineArgs();
            // Stops one short of the end, so a switch with nothing after it is ignored. An empty
            // value is skipped too, and the first match wins.
            for (var i = 0; i < all.Length - 1; i++)
            {
                if (string.Equals(all[i], name, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(all[i + 1]))
                {
                    return all[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Runs before the first scene loads, so statics from an earlier play session in the editor
        /// don't carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
            Changed = null;
        }
    }
}
