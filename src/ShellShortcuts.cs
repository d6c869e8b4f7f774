/*
 * Creates Windows shortcuts. Two methods write plain-text .url files, one on the user's desktop
 * and one in the shared startup folder, and CreateDesktopShortcut builds a shell link through
 * ShortcutCreator. ShortcutCreator creates the shell link COM object, sets its target, working
 * directory, icon and description through IShellLink, then saves it through IPersistFile. Each
 * public method catches any exception and only logs a warning, so callers get no failure signal.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;
using App.Text;

public static partial class ShellShortcuts
{
    public static void WriteInfoFile(string nombreArchivo, string url, string rutaIcono)
    {
        try
        {
            // Ruta completa del acceso directo en el escritorio
            string rutaCompletaBrowser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), nombreArchivo + ".url");

            // Null characters are removed from the URL before it is written into a line; a null
            // url throws here and ends in the catch.
            url = url.Replace("\0", "");

            // Contenido del archivo
            string[] contenido = {
						"[DEFAULT]",
						"URL=" + url,
						"[InternetShortcut]",
						"IconFile=" + rutaIcono
					};
            // WriteAllLines creates or overwrites the file, writing the four lines in UTF-8.
            File.WriteAllLines(rutaCompletaBrowser, contenido, Encoding.UTF8);
            UnityEngine.Debug.Log("Acceso directo de viaje en proyecto creado con éxito en: " + rutaCompletaBrowser);
        }
        catch (Exception ex)
        {
            // IO errors, permission errors and null arguments all become a logged warning, and the
            // method returns normally.
            UnityEngine.Debug.LogWarning("Error: " + ex.Message);
        }
    }

    public static void CreateDesktopShortcut(string nombreArchivo, string rutaDestino, string rutaIcono)
    {
        try
        {
            // Ruta completa del acceso directo en el escritorio
            string rutaAcceso = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), nombreArchivo + StringTable.GetString9());

            // The working directory is the folder that contains rutaDestino. The description is a
            // string-table prefix followed by the file name.
            ShortcutCreator.CreateShortcut(rutaAcceso, rutaDestino, Path.GetDirectoryName(rutaDestino), rutaIcono, StringTable.GetString10() + nombreArchivo);
            UnityEngine.Debug.Log(StringTable.GetString11() + rutaAcceso);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("Error: " + ex.Message);
        }
    }

    public static void WriteInfoFileCommon(string nombreArchivo, string url, string rutaIcono)
    {
        try
        {
            // CommonStartup is the Startup folder shared by all users. Writing there normally
            // needs administrator rights, and a denied write ends in the catch below.
            string carpetaInicio = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

            // Ruta completa del acceso directo
            string rutaCompletaBrowser = Path.Combine(carpetaInicio, nombreArchivo + ".url");

            url = url.Replace("\0", "");

            // Contenido del archivo
            string[] contenido = {
						"[DEFAULT]",
						"URL=" + url,
						"[InternetShortcut]",
						"IconFile=" + rutaIcono
					};
            File.WriteAllLines(rutaCompletaBrowser, contenido, Encoding.UTF8);
            UnityEngine.Debug.Log("Acceso directo de viaje en proyecto creado con éxito en: " + rutaCompletaBrowser);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("Error: " + ex.Message);
        }
    }

    public static class ShortcutCreator
    {
        public static void CreateShortcut(string shortcutPath,
                                 string targetPathAndParam,
                                 string workingDirectory,
                                 string iconPath,
                                 string description)
        {
            // Using new on the ComImport class creates the COM object, and the cast to IShellLink
            // queries it for that interface.
            IShellLink link = (IShellLink)new ShellLinkObject();
            try
            {
                link.SetPath(targetPathAndParam);
                link.SetWorkingDirectory(workingDirectory);
                // Index 0 selects the first icon in the icon file.
                link.SetIconLocation(iconPath, 0);
                link.SetDescription(description);

                ((IPersistFile)link).Save(shortcutPath, true);
            }
            finally
            {
                // This runs in finally so the COM reference is released even when a setter or Save
                // throws.
                Marshal.ReleaseComObject(link);
            }
        }
    }

    /// <summary>
    /// The GUID binds this empty class to a COM class, so new ShellLinkObject() creates that native
    /// object.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject
    {
    }

    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLink
    {
        /// <summary>
        /// These methods must stay in exactly this order, unused getters included, because
        /// InterfaceIsIUnknown maps each declaration to the next vtable slot. Removing or
        /// reordering one would call the wrong native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    [ComImport]
    [Guid("0000010b-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        /// <summary>
        /// GetClassID belongs to the base interface and is declared first because COM interop does
        /// not flatten inherited members, and the order again fixes the vtable slots.
        /// </summary>
        void GetClassID(out Guid pClassID);
        void IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName,
                  [MarshalAs(UnmanagedType.Bool)] bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
    }
}
