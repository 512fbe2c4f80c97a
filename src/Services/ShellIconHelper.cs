/*
 * Loads small Windows shell icons for folders, drives and file extensions and turns them into
 * frozen WPF images. Each public getter caches its result: the folder and drive icons are held in
 * one field each, and file icons are cached per extension, ignoring case. All of them go through
 * one interop helper. That helper calls SHGetFileInfo, copies the icon handle into a bitmap and
 * releases the handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StreamBoss.Services;

/// <summary>
/// Obtiene iconos nativos del shell de Windows (shell32) para rutas de archivo, carpeta o unidad.
/// Mantiene una caché por extensión para evitar llamadas repetidas.
/// </summary>
public static class ShellIconHelper
{
    /// <summary>
    /// Native shell result; the two strings are fixed-size inline buffers of 260 and 80 characters.
    /// </summary>
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Keys ignore case, so ".MP3" and ".mp3" share one entry.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> _extensionCache = new(StringComparer.OrdinalIgnoreCase);
    private static ImageSource? _folderIcon;
    private static ImageSource? _driveIcon;

    /// <summary>Icono de carpeta genérico (cacheado).</summary>
    public static ImageSource GetFolderIcon()
    {
        _folderIcon ??= GetIconByAttributes(FILE_ATTRIBUTE_DIRECTORY);
        return _folderIcon;
    }

    /// <summary>Icono de unidad (cacheado).</summary>
    public static ImageSource GetDriveIcon(string driveRoot)
    {
        // The icon is cached after the first call, so later calls return it whatever root they
        // pass.
        _driveIcon ??= GetIconByPath(driveRoot, useFileAttributes: false);
        return _driveIcon;
    }

    /// <summary>
    /// Icono por extensión (cacheado): archivos .mp3, .mp4, etc.
    /// </summary>
    public static ImageSource GetFileIcon(string extension)
    {
        // A null or empty extension becomes ".", which makes the shell query "archivo.".
        if (string.IsNullOrEmpty(extension)) extension = ".";
        if (_extensionCache.TryGetValue(extension, out var cached)) return cached;
        // Because file attributes are used, the shell resolves the icon from the name alone, so
        // the file need not exist.
        var icon = GetIconByPath("archivo" + extension, useFileAttributes: true);
        _extensionCache[extension] = icon;
        return icon;
    }

    private static ImageSource GetIconByAttributes(uint attributes)
        => GetIconInternal("carpeta", attributes | FILE_ATTRIBUTE_NORMAL,
            SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);

    private static ImageSource GetIconByPath(string path, bool useFileAttributes)
        => GetIconInternal(path, FILE_ATTRIBUTE_NORMAL,
            SHGFI_ICON | SHGFI_SMALLICON | (useFileAttributes ? SHGFI_USEFILEATTRIBUTES : 0u));

    private static ImageSource? GetIconInternal(string path, uint attributes, uint flags)
    {
        var shfi = new SHFILEINFO();
        try
        {
            // A zero return or an empty handle both mean no icon, and the method gives null.
            if (SHGetFileInfo(path, attributes, ref shfi, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) == nint.Zero
                || shfi.hIcon == nint.Zero)
                return null;

            var src = Imaging.CreateBitmapSourceFromHIcon(shfi.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so other threads can use it.
            src.Freeze();
            return src;
        }
        catch { return null; }
        finally
        {
            // The handle is destroyed on every path that received one, including after exceptions.
            if (shfi.hIcon != nint.Zero) DestroyIcon(shfi.hIcon);
        }
    }
}
