/*
 * Drives AppUpdater's update against a local TestServer on the stub's frame loop: Publish puts a
 * version file and a zip at paths built from table entries, RunUpdate invokes the private
 * StartCheckCoroutine through reflection and steps frames until its task ends, and the tests then
 * inspect the cache folder, PlayerPrefs, the status label and the quit flag. The constructor
 * applies a licence first, so every URL the updater builds points at the server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Behind the licence check: the licence is applied, then the update runs as CheckLicenseRoutine
/// starts it, on the frame loop, against a server on 127.0.0.1.
/// </summary>
public class UpdateTests : LauncherTest
{
    private const string Version = "1.0";
    private readonly TestServer server = new TestServer();
    /// <summary>
    /// URL_Resources below is the server URL plus "res" with no trailing slash, so every resource
    /// path on the server starts with "/res".
    /// </summary>
    private static readonly string BasePath = "/res" + StringTable.GetString290() + StringTable.GetString292();

    public UpdateTests()
    {
        Singleton<LicenseManager>.Instance.ApplyLicense(new LicenseVerifier.LicensePayload
        {
            URL_API = server.Url, URL_Resources = server.Url + "res", AppName = "App", Group = "G"
        });
    }

    /// <summary>
    /// The installed executable is named from the licence's AppName plus the platform's executable
    /// suffix.
    /// </summary>
    private string InstalledExe => Path.Combine(CacheFolder, "App" + StringTable.GetString401());

    /// <summary>Left inactive, so that its Awake (the licence check) does not run.</summary>
    private static AppUpdater NewUpdater()
    {
        var launcher = new GameObject("AppUpdater");
        // Deactivated before AddComponent, so the stub defers Awake; nothing activates the object
        // later.
        launcher.SetActive(false);
        var updater = launcher.AddComponent<AppUpdater>();
        updater.progressBar = new GameObject("ProgressBar").AddComponent<Slider>();
        updater.statusLabel = new GameObject("StatusLabel").AddComponent<TMP_Text>();
        return updater;
    }

    private void Publish(string version, params (string name, string content)[] entries)
    {
        server.Files[BasePath + StringTable.GetString295()] = Encoding.UTF8.GetBytes(version + "\n");
        var zip = new MemoryStream();
        // The archive leaves the MemoryStream open, as disposing it writes the zip's central
        // directory and the bytes are read afterwards.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, content) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write(content);
        // The version number appears twice in the archive's path, once as a folder and once in the
        // file name.
        server.Files[BasePath + StringTable.GetString2() + version + StringTable.GetString2() + version + StringTable.GetString297()] = zip.ToArray();
    }

    private static T RunFrames<T>(Func<T> start, Action eachFrame = null) where T : Task
    {
        T task = null;
        // Posting starts the task inside Step, where MainThreadContext is current, so awaits
        // resume on the loop thread in later frames as they would on Unity's main thread.
        PlayerLoop.Main.Post(_ => task = start(), null);
        // eachFrame runs before every frame; the loop ends when the task completes or after 20
        // seconds, and the next line fails on a timeout.
        PlayerLoop.Run(() => { eachFrame?.Invoke(); return task != null && task.IsCompleted; }, 20000);
        Assert.True(task.IsCompleted);
        return task;
    }

    private static object Call(AppUpdater updater, string method) =>
        typeof(AppUpdater).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, null);

    /// <summary>
    /// GetResult rethrows the task's exception itself rather than wrapped, so the tests see the
    /// updater's own message.
    /// </summary>
    private static void RunUpdate(AppUpdater updater, Action eachFrame = null) =>
        RunFrames(() => (Task)Call(updater, "StartCheckCoroutine"), eachFrame).GetAwaiter().GetResult();

    [Fact]
    public void FirstRunDownloadsWithProgressUnpacksAndSavesVersionAndStamp()
    {
        // The header value is saved with a table entry appended, as the last assertion expects.
        server.Headers[StringTable.GetString301()] = "\"v1\"";
        Publish(Version, ("App" + StringTable.GetString401(), "#!/bin/sh\n"), ("datos/nivel.txt", "1"));
        var updater = NewUpdater();
        bool progressShown = false;

        // The server's 300 ms pause halfway through the body leaves frames where the label shows
        // the download in progress.
        RunUpdate(updater, () => progressShown |= updater.statusLabel.text == StringTable.GetString315() + StringTable.GetString47() + Version + StringTable.GetString316());

        Assert.True(progressShown);
        Assert.Equal(1f, updater.progressBar.value);
        Assert.True(File.Exists(InstalledExe));
        Assert.Equal("1", File.ReadAllText(Path.Combine(CacheFolder, "datos", "nivel.txt")));
        // The downloaded zip is deleted once unpacked.
        Assert.False(File.Exists(Path.Combine(CacheFolder, Version + StringTable.GetString297())));
        Assert.Equal(Version, PlayerPrefs.GetString(StringTable.GetString298(), null));
        Assert.Equal("\"v1\"" + StringTable.GetString305(), PlayerPrefs.GetString(StringTable.GetString300(), null));
    }

    [Fact]
    public void ArchiveEntryLeavingTheCacheFolderIsRefused()
    {
        // An entry with "../" would land in root, outside the cache folder; the update must stop
        // with the error status and leave the stored version at its default entry.
        Publish(Version, ("../fuera.txt", "x"));
        var updater = NewUpdater();

        RunUpdate(updater);

        Assert.StartsWith(StringTable.GetString321(), updater.statusLabel.text);
        Assert.Contains("outside the target folder", updater.statusLabel.text);
        Assert.False(File.Exists(Path.Combine(root, "fuera.txt")));
        Assert.Equal(StringTable.GetString299(), PlayerPrefs.GetString(StringTable.GetString298(), null));
    }

    [Fact]
    public void UpToDateRunStartsTheInstalledApplicationWithItsArgumentsAndQuits()
    {
        // The published version equals the stored one, so nothing is downloaded and the archive
        // has no entries.
        Publish(Version);
        PlayerPrefs.SetString(StringTable.GetString298(), Version);
        Directory.CreateDirectory(CacheFolder);
        // The script writes its arguments into its working directory, and the test looks for them
        // in the cache folder, so the application must be started there.
        File.WriteAllText(InstalledExe, "#!/bin/sh\necho \"$@\" > argumentos.txt\n");
        // The execute bit is needed for the script to start; it is set with Unix file modes, as
        // the fixture sets LinuxPlayer.
        File.SetUnixFileMode(InstalledExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var updater = NewUpdater();
        // What a deep link in the launcher's own command line would have given.
        typeof(AppUpdater).GetField("cachedUsername", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(updater, "ana");

        RunUpdate(updater);

        Assert.True(PlayerLoop.QuitRequested);
        string arguments = Path.Combine(CacheFolder, "argumentos.txt");
        // The started process runs on its own, so the test waits up to 10 seconds for the file to
        // be written.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(arguments) && File.ReadAllText(arguments).Length > 0, 10000));
        // Trim drops the newline that echo adds.
        Assert.Equal(StringTable.GetString461() + "ana" + StringTable.GetString355(), File.ReadAllText(arguments).Trim());
    }

    [Fact]
    public void UpToDateRunWithoutTheInstalledApplicationForgetsTheVersionAndReloadsTheScene()
    {
        Publish(Version);
        PlayerPrefs.SetString(StringTable.GetString298(), Version);
        int builds = 0;
        // One build happens here; a second one shows the updater reloaded the active scene.
        SceneManager.AddScene("Prueba", () => builds++);
        SceneManager.LoadScene("Prueba");

        RunUpdate(NewUpdater());

        Assert.Equal(2, builds);
        Assert.Equal(StringTable.GetString299(), PlayerPrefs.GetString(StringTable.GetString298(), null));
    }

    [Fact]
    public void ServerDownEndsInTheErrorStatus()
    {
        // With the server closed, the first fetch fails; the status names the resource URL and the
        // launcher quits.
        server.Dispose();
        var updater = NewUpdater();
        RunUpdate(updater);
        Assert.StartsWith(StringTable.GetString321() + StringTable.GetString329() + server.Url + "res", updater.statusLabel.text);
        Assert.True(PlayerLoop.QuitRequested);
    }

    [Fact]
    public void SyncCopiesTheLauncherFilesIntoTheCacheAndRemovesStaleOnes()
    {
        File.WriteAllText(Path.Combine(root, StringTable.GetString467()), "lanzador");
        File.WriteAllText(Path.Combine(root, StringTable.GetString473()), "ajustes");
        Directory.CreateDirectory(CacheFolder);
        File.WriteAllText(Path.Combine(CacheFolder, StringTable.GetString468()), "viejo");

        // The sync is invoked directly, without the frame loop, as it returns no task.
        Call(NewUpdater(), "SyncLauncherIntoCache");

        Assert.Equal("lanzador", File.ReadAllText(Path.Combine(CacheFolder, StringTable.GetString467())));
        Assert.Equal("ajustes", File.ReadAllText(Path.Combine(CacheFolder, StringTable.GetString473())));
        Assert.False(File.Exists(Path.Combine(CacheFolder, StringTable.GetString468())));
    }

    [Fact]
    public void QueryParametersAreDecodedAndFoundInAnyCase()
    {
        // Keys are found in any case, values are percent-decoded, a key without "=" gives an empty
        // value, and text that is not a URL gives no parameters.
        var parameters = AppUpdater.ParseQueryParameters("app://abrir?id=7&User=ana%20b&PASS=cl%26ve&recordar");

        Assert.Equal("ana b", parameters["user"]);
        Assert.Equal("cl&ve", parameters["pass"]);
        Assert.Equal("", parameters["RECORDAR"]);
        Assert.Empty(AppUpdater.ParseQueryParameters("no es una url"));
    }

    [Fact]
    public void FetchTextGivesTheTrimmedTextOrAnErrorNamingTheUrl()
    {
        server.Files["/texto"] = Encoding.UTF8.GetBytes(" hola \n");
        var updater = NewUpdater();

        Assert.Equal("hola", RunFrames(() => updater.FetchTextAsync(server.Url + "texto")).Result);

        // Assert.Throws needs exactly Exception; the message joins the URL and the stub's HTTP
        // status text between two table entries.
        var failed = Assert.Throws<Exception>(() => RunFrames(() => updater.FetchTextAsync(server.Url + "nada")).GetAwaiter().GetResult());
        Assert.Equal(StringTable.GetString329() + server.Url + "nada" + StringTable.GetString330() + "HTTP/1.1 404 Not Found", failed.Message);
    }

    [Fact]
    public void InfoFilesAreWrittenOnTheDesktopAndInTheCommonStartupFolderWithTheirFourLines()
    {
        string home = Environment.GetEnvironmentVariable("HOME");
        string workingDirectory = Directory.GetCurrentDirectory();
        // HOME points at root so the Desktop folder resolves inside the test folder.
        Environment.SetEnvironmentVariable("HOME", root);
        // The common startup folder is "" here, so its file lands in the working directory.
        Directory.SetCurrentDirectory(root);
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Desktop"));
            var lines = new[] { "[DEFAULT]", "URL=app://abrir?id=7", "[InternetShortcut]", "IconFile=icono.ico" };

            // The URL's trailing NUL must not reach the file: the expected line has none.
            ShellShortcuts.WriteInfoFile("Proyecto", "app://abrir?id=7\0", "icono.ico");
            ShellShortcuts.WriteInfoFileCommon("Comun", "app://abrir?id=7", "icono.ico");

            Assert.Equal(lines, File.ReadAllLines(Path.Combine(root, "Desktop", "Proyecto.url")));
            Assert.Equal(lines, File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Comun.url")));
        }
        finally
        {
            // The working directory and HOME belong to the whole process, so they are restored
            // even when an assertion fails.
            Directory.SetCurrentDirectory(workingDirectory);
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    public override void Dispose()
    {
        // The server stops before the base class deletes the folder.
        server.Dispose();
        base.Dispose();
    }
}
