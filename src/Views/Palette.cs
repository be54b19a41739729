/*
 * Sets the window's ThemeMode from the choice and writes eight named brushes into its resources,
 * dark or light as Themes.IsDark decides. Controls that use them through DynamicResource or
 * SetResourceReference recolor each time Apply runs again.
 */
using System.Windows;
using System.Windows.Media;
using PingQi.Core;

namespace PingQi.Views;

/// <summary>
/// Surface colors for one appearance, set as named resources on the window so that
/// dynamic references follow a theme switch.
/// </summary>
public static class Palette
{
    public static void Apply(Window window, ThemeChoice choice)
    {
        // Any choice other than Light or Dark follows the system mode.
        window.ThemeMode = choice switch
        {
            ThemeChoice.Light => ThemeMode.Light,
            ThemeChoice.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };

        var dark = Themes.IsDark(choice);
        Set(window, "PqBackground", dark ? 0x202020 : 0xF3F3F3);
        Set(window, "PqSurface", dark ? 0x2B2B2B : 0xFBFBFB);
        Set(window, "PqSection", dark ? 0x2D2D2D : 0xFFFFFF);
        Set(window, "PqText", dark ? 0xFFFFFF : 0x1B1B1B);
        Set(window, "PqSecondary", dark ? 0xC8C8C8 : 0x5C5C5C);
        Set(window, "PqTertiary", dark ? 0x8C8C8C : 0x8E8E8E);
        Set(window, "PqDivider", dark ? 0x3D3D3D : 0xE3E3E3);
        Set(window, "PqHover", dark ? 0x383838 : 0xF0F0F0);
    }

    static void Set(Window window, string key, int rgb)
    {
        // Each shift moves one channel into the low byte, and the byte cast drops the rest. For
        // example, 0x123456 gives R 0x12, G 0x34 and B 0x56.
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // A frozen brush can't be changed afterward and can be used from any thread.
        brush.Freeze();
        window.Resources[key] = brush;
    }
}
