/*
 * The pictures behind the rest screen: the ink landscapes built into the app as resources under
 * Assets/, and this PC's desktop picture. Keys are what AppModel saves; Load decodes a picture at
 * the width asked for and gives null when there is nothing to show.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace PingQi.Core;

/// <summary>One choice on the background page.</summary>
public sealed class WallpaperItem(string key, string chinese, string english)
{
    public string Key { get; } = key;
    public string Title => Lang.S(chinese, english);
}

public static class Wallpapers
{
    private const string Builtin = "builtin:";

    public static WallpaperItem[] Paintings { get; } =
    {
        new(Builtin + "mist", "烟雨", "Mist"),
        new(Builtin + "river", "江岸", "River bank"),
        new(Builtin + "peaks", "远山", "Far peaks"),
    };

    public static WallpaperItem Desktop { get; } = new("desktop", "桌面图片", "Desktop picture");

    /// <summary>A known key stays; null or an unknown one gives the first painting.</summary>
    public static string Normalized(string? key) =>
        key == Desktop.Key || Paintings.Any(p => p.Key == key) ? key! : Paintings[0].Key;

    /// <summary>The picture decoded at that width and frozen, or null when it is missing or can't be read.</summary>
    public static ImageSource? Load(string key, int pixelWidth)
    {
        try
        {
            var source = key == Desktop.Key
                ? DesktopPicture()
                : new Uri($"pack://application:,,,/Assets/{key.Replace(Builtin, "")}.png");
            if (source is null) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = source;
            image.DecodePixelWidth = pixelWidth;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    /// <summary>The current Windows wallpaper file, or null when none is set or it is gone.</summary>
    private static Uri? DesktopPicture()
    {
        using var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
        return desktop?.GetValue("Wallpaper") is string path && File.Exists(path) ? new Uri(path) : null;
    }
}
