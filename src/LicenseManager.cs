using UnityEngine;

/// <summary>
/// Runs before default-order scripts, so the instance exists before other scripts' Awake reads
/// RuntimeConfig.
/// </summary>
[DefaultExecutionOrder(-1000)]
/// <summary>
/// Gestiona la licencia.
/// </summary>
public class LicenseManager : Singleton<LicenseManager>
{
	public bool DEV;
	public bool PreviewMode;
	public string URL_API;
	public string URL_Resources;
	public string AppName;
	public string Group;
	public string End_Date;

	public bool IsValid;
	public string SourceFilePath;   // ruta del fichero leído (si aplica)
	public string Error;            // último error de validación

	void Awake()
	{
		// base.Awake() must run first; only the object that then equals Instance is kept across
		// scene loads.
		base.Awake();
		Debug.Log("Iniciando Manager de Licencia");
		// Persistencia entre escenas
		if (Instance == this)
		{
			DontDestroyOnLoad(this.gameObject);
		}
	}

	public void ApplyLicense(LicenseVerifier.LicensePayload payload, string sourcePath = null)
	{
		// A null payload wipes every field, SourceFilePath included, leaving IsValid false and the
		// message in Error.
		if (payload == null) { ClearLicense("Licencia: Payload nulo, Cerrando Aplicacion");return; }

		DEV = payload.DEV;
		PreviewMode = payload.PRE;
		URL_API = payload.URL_API;
		URL_Resources = payload.URL_Resources;
		AppName = payload.AppName;
		Group = payload.Group;
		End_Date = payload.End_Date;

		Debug.Log("Licencia válida: DEV=" + DEV.ToString() + ", PRE=" + PreviewMode.ToString() + ", URL_API=" + URL_API + ", URL_Resources=" + URL_Resources + ", AppName=" + AppName + ", Group=" + Group + ", End_Date=" + End_Date);
		IsValid = true;
		Error = null;
		// An empty sourcePath keeps the previous SourceFilePath.
		if (!string.IsNullOrEmpty(sourcePath)) SourceFilePath = sourcePath;
	}

	/// <summary>
	/// Deja todas las propiedades vacías/por defecto y invalida la licencia.
	/// No lanza excepciones.
	/// </summary>
	public void ClearLicense(string error = null)
	{
		// Limpiar todo
		DEV = false;
		PreviewMode = false;
		URL_API = URL_Resources = AppName = Group = End_Date = null;

		// Estado de licencia
		IsValid = false;
		Error = error;

		// Ruta del fichero origen
		SourceFilePath = null;
	}
}
