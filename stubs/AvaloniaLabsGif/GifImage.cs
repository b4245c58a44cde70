using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Avalonia.Labs.Gif;

// Stand-in for Avalonia.Labs.Gif's GifImage (the package is not served here): only the members
// the calibration view uses.

/// <summary>
/// Shows a calibration demo GIF from an asset URI. Stands in for the animated GIF control of
/// Avalonia.Labs.Gif, which the package registry does not serve: the GIF's first frame is shown
/// as a still image. A missing asset throws when Source is set.
/// </summary>
public class GifImage : Image
{
    private Uri? _source;

    public new Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            if (value is null)
            {
                base.Source = null;
                return;
            }
            using var stream = AssetLoader.Open(value);
            base.Source = new Bitmap(stream);
        }
    }
}
