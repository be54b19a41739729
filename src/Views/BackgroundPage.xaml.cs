/*
 * Builds one clickable thumbnail tile for each ink landscape and one for the desktop picture, and
 * marks the tile whose key equals model.WallpaperKey. Refresh rebuilds every tile only when the
 * signature made of wallpaper key, skin and language changes. Clicking a tile just sets
 * WallpaperKey, and the tiles are redrawn by the next Refresh. Thumbnails are loaded once per key
 * and kept for the page's lifetime.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PingQi.Core;

namespace PingQi.Views;

/// <summary>
/// Pick the picture behind the rest card: one of the ink landscapes, or this PC's desktop picture.
/// </summary>
public partial class BackgroundPage : UserControl
{
    /// <summary>
    /// Sizes are in device-independent units. Thumb loads each picture at twice this width.
    /// </summary>
    const double ThumbWidth = 180, ThumbHeight = 112;

    AppModel? model;

    readonly Dictionary<string, ImageSource> thumbs = new Dictionary<string, ImageSource>(System.StringComparer.Ordinal);

    /// <summary>
    /// It is null until the first Refresh, so that call always builds the tiles.
    /// </summary>
    string? signature;

    public BackgroundPage()
    {
        InitializeComponent();
    }

    /// Must be called before the first <see cref="Refresh"/>, which builds the tiles.
    public void Bind(AppModel source)
    {
        model = source;
    }

    public void Refresh()
    {
        if (model == null) return;
        // The chosen tile is drawn in the skin's color and the texts follow the language,
        // so both are part of the signature too.
        var key = $"{model.WallpaperKey}|{model.Skin}|{Lang.Chinese}";
        // For example, a second Refresh with the same key, skin and language returns here and
        // keeps the existing buttons.
        if (key == signature) return;
        signature = key;

        IntroText.Text = Lang.S("休息时全屏卡片后面的画面。", "The picture behind the full-screen rest card.");
        PaintingHeader.Text = Lang.S("山水插画", "Ink landscapes");
        DesktopHeader.Text = Lang.S("这台电脑", "This PC");

        // Clearing first keeps a rebuild from adding a second set of tiles.
        PaintingList.Children.Clear();
        foreach (var item in Wallpapers.Paintings) PaintingList.Children.Add(Tile(item));

        DesktopList.Children.Clear();
        DesktopList.Children.Add(Tile(Wallpapers.Desktop));
    }

    Button Tile(WallpaperItem item)
    {
        // If WallpaperKey matches no item, no tile is marked.
        var selected = model.WallpaperKey == item.Key;

        var image = new Border
        {
            Width = ThumbWidth,
            Height = ThumbHeight,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(selected ? 3 : 1),
            Background = new ImageBrush(Thumb(item.Key)) { Stretch = Stretch.UniformToFill },
        };
        // The selected border is a fixed skin brush and won't follow a theme switch, which is why
        // the skin is part of the signature. Other borders use a resource reference, so Palette
        // recolors them without a rebuild.
        if (selected) image.BorderBrush = Skins.Brush(model.Skin, ReminderKind.Eyes, 1);
        else image.SetResourceReference(Border.BorderBrushProperty, "PqDivider");

        var label = new TextBlock
        {
            Text = item.Title,
            Margin = new Thickness(2, 6, 0, 0),
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "PqText");

        var tile = new StackPanel();
        tile.Children.Add(image);
        tile.Children.Add(label);

        var button = new Button
        {
            Content = tile,
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 8, 8),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        button.Click += (_, _) => model.WallpaperKey = item.Key;
        return button;
    }

    ImageSource Thumb(string key)
    {
        if (!thumbs.TryGetValue(key, out var image))
        {
            // The picture is loaded 360 pixels wide (180 × 2). The cache lookup compares keys
            // ordinally.
            image = Wallpapers.Load(key, (int)ThumbWidth * 2)!;   // 2× for a high-DPI monitor
            thumbs[key] = image;
        }
        return image;
    }
}
