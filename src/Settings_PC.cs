using System.IO;
using UnityEngine;

/// <summary>
/// Ajustes del PC, leídos de Settings_PC.json junto al ejecutable.
/// </summary>
public class Settings_PC
{
	public string URL_API = "";
	public string URL_Resources = "";
	public string application = "";
	public string Scene_Group = "";
	public bool activateProjectors;
	public bool debugMode;

	public static Settings_PC Load()
	{
		string path = Path.Combine(Directory.GetParent(Application.dataPath).FullName, "Settings_PC.json");
		// Sin fichero, valores por defecto
		if (!File.Exists(path)) return new Settings_PC();
		return JsonUtility.FromJson<Settings_PC>(File.ReadAllText(path));
	}
}
