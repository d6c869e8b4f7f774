/*
 * Tests the licence path from four sides: a full start through Program.Main with no licence file,
 * LicenseVerifier's refusals of malformed licence text in the order of its checks, the scan of
 * licence files beside the executable, and LicenseManager copying a payload into RuntimeConfig
 * with Settings_PC.json overrides. Each test runs in LauncherTest's own temporary folder with the
 * console captured in log, so the assertions read what Debug wrote.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using App.Text;
using UnityEngine;
using Xunit;

public class LicenseTests : LauncherTest
{
    /// <summary>
    /// The payload's note holds a closing brace and an escaped quote inside a string, so the
    /// payload is only taken whole if braces and quotes inside string values are skipped.
    /// </summary>
    private static string Envelope(string signature) =>
        "{\n  \"" + StringTable.GetString202() + "\": {\"AppName\": \"App\", \"note\": \"}\\\"\"},\n  \"signature\": \"" + signature + "\"\n}";

    [Fact]
    public async Task StartWithoutLicenceLogsTheFailureShowsTheMessageAndQuitsOnEscape()
    {
        // A single Escape character on redirected input becomes one Escape key press in the stub's
        // reader, which then reaches end of input and stops reading.
        Console.SetIn(new StringReader("\u001b"));

        // Main runs on a pool thread and is bounded by 20 seconds, so a start that never quits
        // fails the test instead of hanging it.
        await Task.Run(Program.Main).WaitAsync(TimeSpan.FromSeconds(20));

        Assert.True(PlayerLoop.QuitRequested);
        Assert.False(LicenseManager.Instance.IsValid);
        Assert.Equal(StringTable.GetString154(), LicenseManager.Instance.Error);
        Assert.Contains("Error: " + StringTable.GetString324() + StringTable.GetString154(), log.ToString());
        // Status: the licence message, translated, without the technical detail (no debug mode).
        Assert.Contains(StringTable.GetString325() + StringTable.GetString411() + StringTable.GetString47() + StringTable.GetString327(), log.ToString());
    }

    [Fact]
    public void LicenceTextIsRefusedAtEachCheckInItsOrder()
    {
        string key = "\"" + StringTable.GetString202() + "\"";
        // Each input gets past every check before the one it fails: blank text, no payload key, a
        // key without a colon, an array payload, a string left open, an empty payload, a short
        // signature and then a signature of valid length.
        var refusals = new (string text, string message)[]
        {
            (" ", StringTable.GetString95()),
            ("{\"data\": {}}", StringTable.GetString203()),
            ("{" + key + " {}}", StringTable.GetString204()),
            ("{" + key + ": []}", StringTable.GetString205()),
            ("{" + key + ": {\"a\": \"}\"", StringTable.GetString206()),
            ("{" + key + ": {}}", StringTable.GetString96()),
            (Envelope("A"), StringTable.GetString97()),
            // With no key in the string table every signature is refused at the key import.
            (Envelope("AAAA"), StringTable.GetString103()),
        };

        foreach (var (text, message) in refusals)
        {
            Assert.False(LicenseVerifier.TryParseLicenseJson(text, out var payload, out string failure));
            Assert.Null(payload);
            // StartsWith rather than Equal, since a failure may carry detail after its fixed
            // message.
            Assert.StartsWith(message, failure);
        }
    }

    [Fact]
    public void LicenceFileScanReportsEachFailingFile()
    {
        // The file lies in root, the folder above dataPath, where the scan looks for licence
        // files.
        string file = Path.Combine(root, StringTable.GetString223());
        File.WriteAllText(file, "licencia");
        // Plain text that is not JSON is refused, and the error names the file between two table
        // entries; no path is given back.
        Assert.False(LicenseVerifier.TryLoadFirstValidLicense(out _, out string error, out string path));
        Assert.Equal(StringTable.GetString155() + StringTable.GetString223() + StringTable.GetString157(), error);
        Assert.Null(path);

        // An envelope that parses fails only at the signature, and the error ends with the
        // verifier's own failure message after the file name.
        File.WriteAllText(file, Envelope("AAAA"));
        Assert.False(LicenseVerifier.TryLoadFirstValidLicense(out var payload, out error, out path));
        Assert.Equal(StringTable.GetString155() + StringTable.GetString223() + StringTable.GetString162() + StringTable.GetString103(), error);
        Assert.Null(payload);
    }

    [Fact]
    public void EndDateHoldsThroughItsLastDay()
    {
        // The end date counts for the whole of its day: today passes, and a date with a time part
        // is read too.
        Assert.True(LicenseVerifier.TryCheckEndDate(DateTime.Today.ToString("yyyy-MM-dd"), out string message));
        Assert.Null(message);
        Assert.True(LicenseVerifier.TryCheckEndDate(DateTime.Today.AddYears(1).ToString("yyyy-MM-ddTHH:mm:ss"), out message));

        // Yesterday is refused as expired, and text that is no date at all gets the not-valid
        // message.
        Assert.False(LicenseVerifier.TryCheckEndDate(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), out message));
        Assert.Contains("caducada", message);

        Assert.False(LicenseVerifier.TryCheckEndDate("pronto", out message));
        Assert.Contains("no válida", message);
    }

    [Fact]
    public void LicenceStateAndRuntimeValues()
    {
        // Instance creates the manager's object when the scene has none.
        var manager = Singleton<LicenseManager>.Instance;
        var payload = new LicenseVerifier.LicensePayload { URL_API = "http://api/", URL_Resources = "http://res/", AppName = "App", Group = "G", End_Date = "2030-01-01" };
        // Settings_PC.Load reads this file from root, beside the dataPath folder; the API URL is
        // padded with spaces to show that it is trimmed when used.
        File.WriteAllText(Path.Combine(root, "Settings_PC.json"),
            "{\"URL_API\": \" http://dev-api/ \", \"URL_Resources\": \"http://dev-res/\", \"application\": \"DevApp\", \"Scene_Group\": \"D\", \"activateProjectors\": true, \"debugMode\": true}");

        // With DEV unset, the payload's values win and debug stays off although the settings ask
        // for it, yet ActivateProjectors still comes from the settings.
        manager.ApplyLicense(payload, "licencia.json");
        Assert.True(manager.IsValid);
        Assert.Equal("licencia.json", manager.SourceFilePath);
        Assert.Equal(("http://api/", "http://res/", "App", "G", "2030-01-01", false), (RuntimeConfig.ApiUrl, RuntimeConfig.ResourcesUrl, RuntimeConfig.ApplicationName, RuntimeConfig.SceneGroup, RuntimeConfig.ExpirationDate, RuntimeConfig.DebugMode));
        Assert.True(RuntimeConfig.ActivateProjectors);

        // With DEV set, the settings take over: URL trimmed, debug on, and the expiration date
        // replaced by a fixed table entry.
        payload.DEV = true;
        manager.ApplyLicense(payload);
        Assert.Equal(("http://dev-api/", "http://dev-res/", "DevApp", "D", StringTable.GetString47(), true), (RuntimeConfig.ApiUrl, RuntimeConfig.ResourcesUrl, RuntimeConfig.ApplicationName, RuntimeConfig.SceneGroup, RuntimeConfig.ExpirationDate, RuntimeConfig.DebugMode));

        // On Android the payload's values come back and debug and projectors are off, even with
        // DEV still set.
        Application.platform = RuntimePlatform.Android;
        Assert.Equal(("http://api/", "App", false, false), (RuntimeConfig.ApiUrl, RuntimeConfig.ApplicationName, RuntimeConfig.DebugMode, RuntimeConfig.ActivateProjectors));

        // A null payload clears the name and the source path and leaves an error.
        manager.ApplyLicense(null);
        Assert.False(manager.IsValid);
        Assert.Null(manager.AppName);
        Assert.Null(manager.SourceFilePath);
        Assert.NotNull(manager.Error);
    }
}
