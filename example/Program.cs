// The host's part of the start: Unity would load the launcher scene from its scene file and run
// its frames. Here the scene is built in code and frames run until Application.Quit().
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    public const string SceneName = "Launcher";

    public static void Main()
    {
        SceneManager.AddScene(SceneName, BuildScene);
        SceneManager.LoadScene(SceneName);
        PlayerLoop.Run();
    }

    public static void BuildScene()
    {
        var launcher = new GameObject("AppUpdater");
        launcher.SetActive(false);
        var updater = launcher.AddComponent<AppUpdater>();
        updater.progressBar = new GameObject("ProgressBar").AddComponent<Slider>();
        updater.statusLabel = new GameObject("StatusLabel").AddComponent<TMP_Text>();
        launcher.SetActive(true);
    }
}
