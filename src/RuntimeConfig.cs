/*
 * Exposes runtime settings as static properties that read the LicenseManager singleton on every
 * access. It holds license data only after ApplyLicense has run. For URLs, application name, scene
 * group and expiration date, the license value is used when DEV is off or the build runs on
 * Android. A DEV license on any other platform switches to local values, taken mostly from
 * Settings_PC.Load() and trimmed.
 */
using UnityEngine;
using App.Text;

public static class RuntimeConfig
{
	public static bool IsDevelopment
	{
		get { return LicenseManager.Instance.DEV; }
	}

	public static bool IsPreview
	{
		get { return LicenseManager.Instance.PreviewMode; }
	}

	public static string ApiUrl
	{
		get
		{
			// Example: DEV true on Windows reads the settings file, while DEV true on Android
			// still returns the license URL.
			if (!LicenseManager.Instance.DEV || Application.platform == RuntimePlatform.Android)
			{
				return LicenseManager.Instance.URL_API;
			}
			else
			{
				// Load runs on each access and Trim is applied to its result, so this settings
				// field must not be null.
				return Settings_PC.Load().URL_API.Trim();
			}
		}
	}

	public static string ResourcesUrl
	{
		get
		{
			if (!LicenseManager.Instance.DEV || Application.platform == RuntimePlatform.Android)
			{
				return LicenseManager.Instance.URL_Resources;
			}
			else
			{
				return Settings_PC.Load().URL_Resources.Trim();
			}
		}
	}

	public static string ApplicationName
	{
		get
		{
			if (!LicenseManager.Instance.DEV || Application.platform == RuntimePlatform.Android)
			{
				return LicenseManager.Instance.AppName;
			}
			else
			{
				return Settings_PC.Load().application.Trim();
			}
		}
	}

	public static string SceneGroup
	{
		get
		{
			if (!LicenseManager.Instance.DEV || Application.platform == RuntimePlatform.Android)
			{
				return LicenseManager.Instance.Group;
			}
			else
			{
				return Settings_PC.Load().Scene_Group.Trim();
			}
		}
	}

	public static string ExpirationDate
	{
		get
		{
			if (!LicenseManager.Instance.DEV || Application.platform == RuntimePlatform.Android)
			{
				return LicenseManager.Instance.End_Date;
			}
			else
			{
				// In the DEV branch the date comes from the string table, not from the settings
				// file.
				return StringTable.GetString47();
			}
		}
	}

	// --- Proyectores ---
	public static bool ActivateProjectors
	{
		get
		{
			// Android always returns false, and unlike the other properties, other platforms
			// ignore the DEV flag here.
			if (Application.platform == RuntimePlatform.Android) return false;
			return Settings_PC.Load().activateProjectors;
		}
	}

	// --- Debug ---
	public static bool DebugMode
	{
		get
		{
			// True only with a DEV license, off Android, and the debug flag set in the settings.
			if (!LicenseManager.Instance.DEV || Application.platform == RuntimePlatform.Android)
				return false;
			return Settings_PC.Load().debugMode;
		}
	}
}
