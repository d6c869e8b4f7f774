/*
 * Checks a licence at startup and, on desktop platforms, keeps a cached copy of the application up
 * to date before starting it. After a successful licence load, DownloadUpdateAsync builds a remote
 * URL from runtime configuration and reads a version text. It compares that version and an
 * ETag/Last-Modified stamp from a HEAD request against values kept in PlayerPrefs, and downloads
 * and extracts a zip into a cache folder beside the running executable when either differs.
 * StartCheckCoroutine then runs launcher copying, shortcut creation, URI scheme registration,
 * command-line parsing and process launch in that order. The order matters because uriScheme, the
 * cached credentials and isUpdateAvailable are written by earlier steps and read by later ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using App.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Unity component that drives the whole flow from Awake. Its flags pass results between the
/// asynchronous download step and the launch steps that follow it.
/// </summary>
public class AppUpdater : MonoBehaviour
{
    /// <summary>
    /// When enabled, licence error text also shows the technical failure detail.
    /// </summary>
    public bool showTechnicalDetailsInUi;

    /// <summary>
    /// Optional UI. Every use goes through Unity's null check, so either one can be left
    /// unassigned. Both are hidden in Awake and shown again by the first status or progress update.
    /// </summary>
    public Slider progressBar;
    public TMP_Text statusLabel;

    /// <summary>
    /// Set only when the licence fails to load. It enables Escape-to-quit in Update, because in
    /// that case no update pass runs and nothing else ends the app.
    /// </summary>
    private bool isSaveLogined;
    /// <summary>
    /// Re-entry guard for StartCheckCoroutine. It is cleared when the pass finishes, whatever the
    /// outcome.
    /// </summary>
    private bool _updateCheckStarted;
    /// <summary>
    /// Written by DownloadUpdateAsync once the cached executable is known to exist, and read by
    /// StartCheckCoroutine to choose between launching and quitting.
    /// </summary>
    private bool isReadyToLaunch;
    /// <summary>
    /// Set just before the scene reloads, so StartCheckCoroutine does not quit the app while the
    /// new scene is loading.
    /// </summary>
    private bool isSceneReloading;
    /// <summary>
    /// Assigned in RegisterProtocolHandler and read by ParseCommandLineParams, so the handler must
    /// run first.
    /// </summary>
    private string uriScheme;
    /// <summary>
    /// Filled from the launch link's query parameters and forwarded as arguments to the started
    /// process.
    /// </summary>
    private string cachedUsername;
    private string cachedPassword;
    /// <summary>
    /// True when either the version or the server stamp changed. It is also passed on to the
    /// started process as an extra argument.
    /// </summary>
    private bool isUpdateAvailable;
    /// <summary>
    /// Name of the subfolder, beside the running executable, that holds the downloaded application.
    /// </summary>
    private string cacheFolderName = StringTable.GetString454();
    /// <summary>
    /// Replaced with the cached executable's path once that file is found.
    /// </summary>
    private string appExePath = StringTable.GetString47();

    void Awake()
    {
        if (progressBar) progressBar.gameObject.SetActive(false);
        if (statusLabel) statusLabel.gameObject.SetActive(false);
        showTechnicalDetailsInUi = RuntimeConfig.DebugMode;

        // The licence check runs as a coroutine so it can yield a frame before doing its work.
        StartCoroutine(CheckLicenseRoutine());
    }

    /// <summary>
    /// Yields one frame so the first status text can render before the licence load runs. On
    /// Android the routine ends after that status, with no update pass or launch.
    /// </summary>
    IEnumerator CheckLicenseRoutine()
    {
        UpdateStatus(StringTable.GetString322());
        yield return null;

        if (Application.platform != RuntimePlatform.Android)
        {
            if (LicenseVerifier.TryLoadLicenseSimple(out var payload, out string failure))
            {
                Singleton<LicenseManager>.Instance.ApplyLicense(payload, null);
                UpdateStatus(StringTable.GetString323());
                // Despite its name, this is called directly here once the licence is applied,
                // which starts the update pass.
                OnStartButtonClicked();
            }
            else
            {
                isSaveLogined = true;
                Singleton<LicenseManager>.Instance.ClearLicense(failure);

                // The user sees a translated message. The raw failure is appended only in
                // technical-detail mode, but it is always logged when present.
                string uiMessage = TranslateLicenseError(failure);
                if (!string.IsNullOrEmpty(failure))
                    UnityEngine.Debug.LogError(StringTable.GetString324() + failure);

                UpdateStatus(StringTable.GetString325() + uiMessage + (showTechnicalDetailsInUi && !string.IsNullOrEmpty(failure) ? failure + StringTable.GetString326() : StringTable.GetString47()) + StringTable.GetString327());
            }
        }
    }

    /// <summary>
    /// Escape quits only in the failed-licence state.
    /// </summary>
    void Update()
    {
        if (isSaveLogined && Input.GetKeyDown(KeyCode.Escape))
        {
            QuitUpdate();
        }
    }

    /// <summary>
    /// Starts the async update pass without awaiting it. The continuation runs on the captured
    /// Unity context, and a faulted task is only logged.
    /// </summary>
    void OnStartButtonClicked()
    {
        StartCheckCoroutine().ContinueWith(task =>
        {
            if (task.IsFaulted)
                UnityEngine.Debug.LogError(StringTable.GetString287() + task.Exception);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Runs a single update pass. DownloadUpdateAsync catches its own exceptions, so a failed
    /// download leaves isReadyToLaunch false and this method quits the app, unless a scene reload
    /// is pending.
    /// </summary>
    private async Task StartCheckCoroutine()
    {
        if (_updateCheckStarted)
            return;
        _updateCheckStarted = true;

        if (progressBar != null)
        {
            progressBar.value = 0f;
        }

        await DownloadUpdateAsync();

        // Order matters here. Launcher files are copied into the cache first, and uriScheme must
        // be set before the command line is checked. RunApplicationDirectly comes last because it
        // quits the app after starting the process.
        if (isReadyToLaunch)
        {
            SyncLauncherIntoCache();
            CreateShortcut();
            RegisterProtocolHandler();
            ParseCommandLineParams();
            RunApplicationDirectly();
        }
        else if (!isSceneReloading)
        {
            QuitUpdate();
        }

        _updateCheckStarted = false;
    }

    /// <summary>
    /// Decides whether an update is needed, then downloads, extracts and verifies it. All failures
    /// end in the outer catch, which logs and shows the message but leaves isReadyToLaunch
    /// unchanged.
    /// </summary>
    private async Task DownloadUpdateAsync()
    {
        UnityEngine.Debug.Log(StringTable.GetString289());

        try
        {
            string channel = RuntimeConfig.IsDevelopment || RuntimeConfig.IsPreview ? StringTable.GetString291() : StringTable.GetString290();
            string platformFolder = Application.platform == RuntimePlatform.Android ? StringTable.GetString293() : StringTable.GetString292();
            // Trailing slashes are removed from the configured URL before the channel and platform
            // segments are appended.
            string baseUrl = RuntimeConfig.ResourcesUrl.TrimEnd('/') + channel + platformFolder;

            UpdateStatus(StringTable.GetString294());
            // FetchTextAsync trims the response, and a blank version is treated as an error.
            string cloudVersion = await FetchTextAsync(baseUrl + StringTable.GetString295());
            if (string.IsNullOrWhiteSpace(cloudVersion))
                throw new Exception(StringTable.GetString296());

            // The cloud version appears twice: once as a folder segment and once in the archive
            // file name.
            string archiveUrl = baseUrl + StringTable.GetString2() + cloudVersion + StringTable.GetString2() + cloudVersion + StringTable.GetString297();
            UnityEngine.Debug.Log(archiveUrl);

            // The default value stands for "nothing installed". The same value is written on reset
            // and is tested when the progress text is built.
            string installedVersion = PlayerPrefs.GetString(StringTable.GetString298(), StringTable.GetString299());
            string installedStamp = PlayerPrefs.GetString(StringTable.GetString300(), StringTable.GetString47());
            string remoteStamp = null;

            // This HEAD request only gathers a freshness stamp. A failure here only logs a warning
            // and leaves remoteStamp null, so the stamp comparison is skipped.
            using (UnityWebRequest headRequest = UnityWebRequest.Head(archiveUrl))
            {
                var operation = headRequest.SendWebRequest();
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                if (headRequest.result == UnityWebRequest.Result.Success)
                {
                    string etag = headRequest.GetResponseHeader(StringTable.GetString301());
                    string lastModified = headRequest.GetResponseHeader(StringTable.GetString302());
                    if (!string.IsNullOrEmpty(etag) || !string.IsNullOrEmpty(lastModified))
                    {
                        UnityEngine.Debug.Log(StringTable.GetString303() + etag);
                        UnityEngine.Debug.Log(StringTable.GetString304() + lastModified);
                        // Either header may be empty. For example, an ETag of abc with no
                        // Last-Modified still gives a stamp made of abc plus the separator.
                        remoteStamp = etag + StringTable.GetString305() + lastModified;
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning(StringTable.GetString306() + headRequest.error);
                }
            }

            bool versionChanged = installedVersion != cloudVersion;
            bool stampChanged = false;
            // The stamp is compared only when the versions match, and a missing remote stamp never
            // triggers an update. For example, installed and cloud version 1.2 with stored stamp X
            // and remote stamp Y gives stampChanged true.
            if (!versionChanged && !string.IsNullOrEmpty(remoteStamp) && installedStamp != remoteStamp)
            {
                stampChanged = true;
                UnityEngine.Debug.Log(StringTable.GetString307() + installedStamp + StringTable.GetString308() + remoteStamp + StringTable.GetString309());
            }

            isUpdateAvailable = versionChanged || stampChanged;
            string destinationFolder = GetCacheDirectory();

            // No update is needed. The app launches if the cached executable exists; otherwise the
            // version is reset and the scene reloads so the next pass downloads the package.
            if (!isUpdateAvailable)
            {
                UpdateStatus(StringTable.GetString47());
                if (progressBar) progressBar.value = 1f;

                string installedExe = GetInstalledExePath();
                if (File.Exists(installedExe))
                {
                    appExePath = installedExe;
                    isReadyToLaunch = true;
                }

                if (!isReadyToLaunch)
                {
                    // Forget the installed version so the reloaded scene downloads the package again
                    PlayerPrefs.SetString(StringTable.GetString298(), StringTable.GetString299());
                    PlayerPrefs.Save();
                    UpdateStatus(StringTable.GetString310());
                    isSceneReloading = true;
                    SceneManager.LoadScene(SceneManager.GetActiveScene().name);
                }
                return;
            }

            UpdateStatus(StringTable.GetString311());
            // A second HEAD request, run just before downloading. Unlike the first, a failure here
            // aborts the update.
            using (UnityWebRequest checkRequest = UnityWebRequest.Head(archiveUrl))
            {
                var operation = checkRequest.SendWebRequest();
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                if (checkRequest.result != UnityWebRequest.Result.Success)
                    throw new Exception(StringTable.GetString312() + checkRequest.error);
            }

            // The whole cache folder is removed, including any previously installed executable.
            // From here on, only a completed update makes the app launchable.
            if (Directory.Exists(destinationFolder))
                Directory.Delete(destinationFolder, true);

            // The version is reset before downloading, so an interrupted download or extraction
            // leaves no recorded version and the next run downloads again.
            PlayerPrefs.SetString(StringTable.GetString298(), StringTable.GetString299());
            PlayerPrefs.Save();
            Directory.CreateDirectory(destinationFolder);

            string archivePath = Path.Combine(destinationFolder, cloudVersion + StringTable.GetString297());

            UpdateStatus(StringTable.GetString313());
            using (UnityWebRequest request = UnityWebRequest.Get(archiveUrl))
            {
                // The body streams straight to disk, and the partial file is removed if the
                // request aborts.
                request.downloadHandler = new DownloadHandlerFile(archivePath) { removeFileOnAbort = true };
                var operation = request.SendWebRequest();

                while (!operation.isDone)
                {
                    float progress = Mathf.Clamp01(request.downloadProgress);
                    // On a first install, the progress text leaves out the "from" version.
                    string fromVersion = installedVersion == StringTable.GetString299() ? StringTable.GetString47() : installedVersion + StringTable.GetString314();
                    UpdateProgress(progress, StringTable.GetString315() + fromVersion + cloudVersion + StringTable.GetString316());
                    await Task.Yield();
                }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    try
                    {
                        if (File.Exists(archivePath)) File.Delete(archivePath);
                    }
                    catch
                    {
                    }
                    throw new Exception(StringTable.GetString317() + request.error);
                }
            }

            UpdateStatus(StringTable.GetString318());
            try
            {
                // Extraction runs on the thread pool to keep the main thread responsive, so the
                // lambda makes no Unity or UI calls.
                await Task.Run(() =>
                {
                    using (FileStream archiveStream = File.OpenRead(archivePath))
                    using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                    {
                        // The root gets a trailing separator so the prefix check cannot accept a
                        // sibling folder. For example, a root of cache would otherwise also match
                        // cache2.
                        string rootPath = Path.GetFullPath(destinationFolder);
                        if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            rootPath += Path.DirectorySeparatorChar;

                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // An entry counts as a directory when its Name is empty and its
                            // FullName ends with the table separator string.
                            bool isDirectory = string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith(StringTable.GetString2());
                            string destinationPath = Path.GetFullPath(Path.Combine(destinationFolder, entry.FullName));
                            // Any entry that resolves outside the cache folder aborts the whole
                            // extraction through the outer catch.
                            if (!destinationPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                                throw new IOException("Archive entry resolves outside the target folder: " + entry.FullName);

                            if (isDirectory)
                            {
                                Directory.CreateDirectory(destinationPath);
                                continue;
                            }

                            string directoryPath = Path.GetDirectoryName(destinationPath);
                            if (!string.IsNullOrEmpty(directoryPath))
                            {
                                Directory.CreateDirectory(directoryPath);
                            }

                            // An existing file can only appear here if the archive repeats a path.
                            // Attributes are cleared and the file is deleted, with failures
                            // ignored, in which case File.Create below throws.
                            if (File.Exists(destinationPath))
                            {
                                try
                                {
                                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    File.Delete(destinationPath);
                                }
                                catch
                                {
                                }
                            }

                            using (Stream entryStream = entry.Open())
                            using (FileStream fileStream = File.Create(destinationPath))
                            {
                                entryStream.CopyTo(fileStream);
                            }
                        }
                    }
                });
            }
            finally
            {
                try
                {
                    if (File.Exists(archivePath)) File.Delete(archivePath);
                }
                catch
                {
                }
            }

            UpdateStatus(StringTable.GetString319());
            if (progressBar) progressBar.value = 1f;

            appExePath = GetInstalledExePath();
            // If the expected executable is missing after extraction, the version is not recorded,
            // so the next run downloads again.
            if (!File.Exists(appExePath))
            {
                UpdateStatus(StringTable.GetString320() + appExePath);
                isReadyToLaunch = false;
                return;
            }

            // The version and stamp are saved only after a verified install. A null remote stamp
            // keeps the previously stored stamp.
            PlayerPrefs.SetString(StringTable.GetString298(), cloudVersion);
            if (!string.IsNullOrEmpty(remoteStamp))
                PlayerPrefs.SetString(StringTable.GetString300(), remoteStamp);
            PlayerPrefs.Save();
            isReadyToLaunch = true;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(ex);
            UpdateStatus(StringTable.GetString321() + ex.Message);
        }
    }

    /// <summary>
    /// Lowercases the failure text and checks substrings in a fixed order, where the first match
    /// wins. Blank input, or text that matches nothing, gets the generic message.
    /// </summary>
    private string TranslateLicenseError(string failure)
    {
        if (string.IsNullOrWhiteSpace(failure))
            return StringTable.GetString411();

        string lower = failure.ToLowerInvariant();
        if (lower.Contains(StringTable.GetString412()) || lower.Contains(StringTable.GetString413()))
            return StringTable.GetString414();
        if (lower.Contains(StringTable.GetString415()) || lower.Contains(StringTable.GetString416()))
            return StringTable.GetString231();
        if (lower.Contains(StringTable.GetString417()))
            return StringTable.GetString418();
        if (lower.Contains(StringTable.GetString419()) || lower.Contains(StringTable.GetString420()))
            return StringTable.GetString421();
        if (lower.Contains(StringTable.GetString422()) || lower.Contains(StringTable.GetString423()))
            return StringTable.GetString424();
        if (lower.Contains(StringTable.GetString425()))
            return StringTable.GetString426();
        return StringTable.GetString411();
    }

    /// <summary>
    /// Shows the message on the label, if one is assigned, and also writes it to the log.
    /// </summary>
    void UpdateStatus(string message, bool persist = true)
    {
        if (statusLabel)
        {
            statusLabel.gameObject.SetActive(true);
            statusLabel.text = message;
        }
        UnityEngine.Debug.Log(message);
    }

    /// <summary>
    /// The format must contain a {0} placeholder, which receives the percentage. For example, a
    /// value of 0.425 becomes 42.5 before formatting with the table format string. Unlike
    /// UpdateStatus, this does not log.
    /// </summary>
    void UpdateProgress(float value, string format)
    {
        if (progressBar)
        {
            progressBar.gameObject.SetActive(true);
            progressBar.value = Mathf.Clamp01(value);
        }
        if (statusLabel)
        {
            statusLabel.gameObject.SetActive(true);
            statusLabel.text = string.Format(format, (value * 100f).ToString(StringTable.GetString499()));
        }
    }

    private void QuitUpdate()
    {
        // Quit has no effect inside the Unity editor, so every exit path only ends a built player.
        Application.Quit();
    }

    private string GetAppName()
    {
        return RuntimeConfig.ApplicationName;
    }

    /// <summary>
    /// Derives the executable's path from Application.dataPath by replacing one table string with
    /// another.
    /// </summary>
    private string GetExePath()
    {
        return Application.dataPath.Replace(StringTable.GetString465(), StringTable.GetString401());
    }

    private string GetIconPath()
    {
        return GetExePath();
    }

    /// <summary>
    /// The cache folder sits next to the running executable.
    /// </summary>
    private string GetCacheDirectory()
    {
        return Path.Combine(Path.GetDirectoryName(GetExePath()), cacheFolderName);
    }

    /// <summary>
    /// The cached executable is expected at the top level of the cache folder, named after the
    /// configured application name.
    /// </summary>
    private string GetInstalledExePath()
    {
        return Path.Combine(GetCacheDirectory(), GetAppName() + StringTable.GetString401());
    }

    /// <summary>
    /// Copies the most recently written file that matches a pattern in the application folder into
    /// the cache, after deleting cache files that match two other patterns. It then copies one
    /// named file. Errors are logged, not thrown, so the launch steps still run.
    /// </summary>
    private void SyncLauncherIntoCache()
    {
        try
        {
            string appDirectory = Path.GetDirectoryName(GetExePath());
            string cacheDirectory = GetCacheDirectory();
            if (string.IsNullOrEmpty(appDirectory) || string.IsNullOrEmpty(cacheDirectory))
                return;

            Directory.CreateDirectory(cacheDirectory);

            // Only the newest match by UTC last-write time is copied. With no match the result is
            // null, which is reported in the status.
            string latestFile = Directory.GetFiles(appDirectory, StringTable.GetString467(), SearchOption.TopDirectoryOnly)
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .FirstOrDefault();

            if (latestFile != null)
            {
                foreach (string staleFile in Directory.GetFiles(cacheDirectory, StringTable.GetString468(), SearchOption.TopDirectoryOnly)
                    .Concat(Directory.GetFiles(cacheDirectory, StringTable.GetString469(), SearchOption.TopDirectoryOnly)))
                {
                    try
                    {
                        File.Delete(staleFile);
                    }
                    catch
                    {
                    }
                }

                string targetPath = Path.Combine(cacheDirectory, Path.GetFileName(latestFile));
                // Overwrites any copy already at the target.
                File.Copy(latestFile, targetPath, true);
                UnityEngine.Debug.Log(StringTable.GetString470() + latestFile + StringTable.GetString471() + targetPath);
            }
            else
            {
                UpdateStatus(StringTable.GetString472());
            }

            string sourceFile = Path.Combine(appDirectory, StringTable.GetString473());
            string targetFile = Path.Combine(cacheDirectory, StringTable.GetString473());
            if (File.Exists(sourceFile))
            {
                File.Copy(sourceFile, targetFile, true);
                UnityEngine.Debug.Log(StringTable.GetString474() + sourceFile + StringTable.GetString471() + targetFile);
            }
            else
            {
                UnityEngine.Debug.Log(StringTable.GetString475());
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(StringTable.GetString476() + ex);
        }
    }

    /// <summary>
    /// No desktop shortcut is created in development builds or when ActivateProjectors is set.
    /// </summary>
    private void CreateShortcut()
    {
        if (!RuntimeConfig.IsDevelopment && !RuntimeConfig.ActivateProjectors)
        {
            ShellShortcuts.CreateDesktopShortcut(RuntimeConfig.ApplicationName, GetExePath(), GetIconPath());
        }
    }

    /// <summary>
    /// The scheme is derived from the licensed app name. uriScheme is assigned before registration,
    /// so it is still available to ParseCommandLineParams if registration throws.
    /// </summary>
    private void RegisterProtocolHandler()
    {
        try
        {
            string appName = Singleton<LicenseManager>.Instance.AppName;
            uriScheme = ToSlug(appName);
            RegisterUriScheme(uriScheme, appName);
            UnityEngine.Debug.Log(StringTable.GetString332() + uriScheme + StringTable.GetString333() + appName + StringTable.GetString326());
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(StringTable.GetString334() + ex.Message);
        }
    }

    /// <summary>
    /// Produces a scheme-friendly name. For example, Café Demo is lowercased, FormD splits é into e
    /// plus a combining mark, the mark is dropped, the space becomes a hyphen, and the result is
    /// cafe-demo. Only letters, digits, '-' and '.' survive, and an empty result falls back to the
    /// table default.
    /// </summary>
    private static string ToSlug(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return StringTable.GetString331();

        value = value.ToLowerInvariant();
        string decomposed = value.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new StringBuilder();
        foreach (char ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                builder.Append(ch);
        }

        value = builder.ToString().Normalize(NormalizationForm.FormC);
        value = value.Replace(' ', '-');
        value = new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.').ToArray());

        if (!string.IsNullOrEmpty(value))
            return value;
        return StringTable.GetString331();
    }

    /// <summary>
    /// Paths are converted to backslash form. The icon falls back first to the cached executable
    /// and then to the launcher. Five commands run one by one, and the first non-zero exit throws,
    /// so the remaining commands are not run.
    /// </summary>
    public void RegisterUriScheme(string scheme, string displayName)
    {
        string exePath = GetExePath().Replace('/', '\\');
        string iconPath = GetIconPath().Replace('/', '\\');
        string installedExePath = GetInstalledExePath().Replace('/', '\\');

        if (string.IsNullOrWhiteSpace(scheme))
            throw new ArgumentException(StringTable.GetString352());
        if (!File.Exists(exePath))
            throw new FileNotFoundException(StringTable.GetString353(), exePath);

        if (!File.Exists(iconPath))
            iconPath = installedExePath;
        if (!File.Exists(iconPath))
            iconPath = exePath;

        string name = (displayName ?? StringTable.GetString354()).Replace(StringTable.GetString355(), StringTable.GetString356());
        string keyPath = StringTable.GetString357() + scheme;
        string iconValue = iconPath + StringTable.GetString358();
        string commandValue = StringTable.GetString359() + exePath + StringTable.GetString360();

        RunCommand(StringTable.GetString361() + keyPath + StringTable.GetString362() + name + StringTable.GetString363());
        RunCommand(StringTable.GetString361() + keyPath + StringTable.GetString364());
        RunCommand(StringTable.GetString361() + keyPath + StringTable.GetString365() + iconValue + StringTable.GetString363());
        RunCommand(StringTable.GetString361() + keyPath + StringTable.GetString366() + name + StringTable.GetString363());
        RunCommand(StringTable.GetString361() + keyPath + StringTable.GetString367() + commandValue + StringTable.GetString363());
    }

    /// <summary>
    /// Runs the table program with the given arguments and waits for it to exit. A non-zero exit
    /// throws with the exit code and the error output, or the standard output when the error output
    /// is blank.
    /// </summary>
    private static void RunCommand(string arguments)
    {
        UnityEngine.Debug.Log(StringTable.GetString336() + arguments);
        ProcessStartInfo startInfo = new ProcessStartInfo(StringTable.GetString337(), arguments);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using (Process process = Process.Start(startInfo))
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string error = process.StandardError.ReadToEnd();
                string output = process.StandardOutput.ReadToEnd();
                throw new Exception(string.Format(StringTable.GetString338(), process.ExitCode, string.IsNullOrWhiteSpace(error) ? output : error));
            }
        }
    }

    /// <summary>
    /// args[0] is the program itself, so only the first real argument is checked. It must start
    /// with the scheme plus the table suffix, compared case-insensitively.
    /// </summary>
    private void ParseCommandLineParams()
    {
        string[] args = Environment.GetCommandLineArgs();
        if (args != null && args.Length > 1)
        {
            string link = args[1];
            if (!string.IsNullOrEmpty(link) && link.StartsWith(uriScheme + StringTable.GetString369(), StringComparison.OrdinalIgnoreCase))
            {
                var paramsDictionary = ParseQueryParameters(link);
                paramsDictionary.TryGetValue(StringTable.GetString370(), out cachedUsername);
                paramsDictionary.TryGetValue(StringTable.GetString371(), out cachedPassword);
                // Only a mask is logged in place of the password.
                UnityEngine.Debug.Log(StringTable.GetString372() + cachedUsername + StringTable.GetString373() + (string.IsNullOrEmpty(cachedPassword) ? string.Empty : "***"));
            }
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively, and a later duplicate key overwrites an earlier one.
    /// Splitting on '=' uses only the first two pieces, so a=b=c gives a the value b. A URL that
    /// cannot be parsed is logged and yields an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> ParseQueryParameters(string url)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Uri uri = new Uri(url);
            string query = uri.Query;

            if (!string.IsNullOrEmpty(query))
            {
                // The query's first character is stripped when the query starts with the table
                // string.
                if (query.StartsWith(StringTable.GetString400()))
                {
                    query = query.Substring(1);
                }

                string[] paramsArray = query.Split('&');
                foreach (string param in paramsArray)
                {
                    if (!string.IsNullOrWhiteSpace(param))
                    {
                        string[] keyValue = param.Split('=');
                        string key = Uri.UnescapeDataString(keyValue[0]);
                        string value = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : string.Empty;
                        parameters[key] = value;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(ex);
        }
        return parameters;
    }

    /// <summary>
    /// Polls the request once per yield, so the awaiting code resumes without blocking the frame. A
    /// failure is logged and thrown; otherwise the body is returned trimmed.
    /// </summary>
    public async Task<string> FetchTextAsync(string url)
    {
        UnityEngine.Debug.Log(url);
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            var operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.LogError(StringTable.GetString328() + request.error);
                throw new Exception(StringTable.GetString329() + url + StringTable.GetString330() + request.error);
            }

            return request.downloadHandler.text.Trim();
        }
    }

    /// <summary>
    /// Rebuilds the executable path from the cache folder and app name, checking each part and
    /// reporting the first missing one in the status. The process starts with the cache folder as
    /// its working directory.
    /// </summary>
    private void RunApplicationDirectly()
    {
        try
        {
            string cacheDirectory = GetCacheDirectory();
            if (string.IsNullOrEmpty(cacheDirectory) || !Directory.Exists(cacheDirectory))
            {
                UpdateStatus(StringTable.GetString458() + cacheDirectory);
                return;
            }

            string appName = GetAppName();
            if (string.IsNullOrEmpty(appName))
            {
                UpdateStatus(StringTable.GetString459());
                return;
            }

            string exePath = Path.Combine(cacheDirectory, appName + StringTable.GetString401());
            if (!File.Exists(exePath))
            {
                UpdateStatus(StringTable.GetString460() + exePath);
                return;
            }

            var startInfo = new ProcessStartInfo(exePath)
            {
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false
            };

            List<string> arguments = new List<string>();
            if (!string.IsNullOrEmpty(cachedUsername))
                arguments.Add(StringTable.GetString461() + cachedUsername + StringTable.GetString355());
            if (!string.IsNullOrEmpty(cachedPassword))
                arguments.Add(StringTable.GetString462() + cachedPassword + StringTable.GetString355());
            if (isUpdateAvailable)
                arguments.Add(StringTable.GetString463());

            // ArgumentList passes each entry as a separate argument, with quoting left to the
            // runtime.
            startInfo.ArgumentList.Clear();
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            Process.Start(startInfo);
            // The launcher quits only after Process.Start returns without throwing. On any
            // exception the status shows the message and the app stays open.
            Application.Quit();
        }
        catch (Exception ex)
        {
            UpdateStatus(StringTable.GetString464() + ex.Message);
        }
    }
}
