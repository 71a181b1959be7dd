using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FontIcon2Image.Services;

/// <summary>
/// Clipboard, done as the shell does rather than with a classic bitmap on its own.
/// </summary>
/// <remarks>
/// A classic DIB is opaque: a transparent pixel is black, so an icon copied as a picture lands
/// in Paint with a black panel instead of a transparent one. The <c>PNG</c> format is the
/// registered way to say a clipboard holds a picture with a real alpha channel. A bitmap
/// is still offered beside it, for the programs that only ever read images the old
/// way: so those get the icon rather than nothing.
/// </remarks>
public static class ClipboardService
{
    /// <summary>The PNG with everything that goes on it, in the preference order applications
    /// act on: the registered PNG format first, then the plain bitmap.</summary>
    public static bool TrySetImage(BitmapSource bitmap, byte[] png)
    {
        var data = new DataObject();

        // A stream, not the byte array itself: Windows treats those two differently and a
        // copied icon has to open in the apps that follow the clipboard standard.
        data.SetData("PNG", new MemoryStream(png), false);
        data.SetImage(bitmap);
        // copy: true leaves the data on the clipboard after the app exits.
        return TrySet(() => Clipboard.SetDataObject(data, copy: true));
    }

    /// <summary>Puts text on the clipboard.</summary>
    public static bool TrySetText(string text) => TrySet(() => Clipboard.SetDataObject(text, copy: true));

    /// <summary>
    /// Gives the clipboard over without ever raising. Another program holding it open is
    /// ordinary, and whether to try again belongs to the caller.
    /// </summary>
    private static bool TrySet(Action set)
    {
        // Only COMException becomes false; any other failure still reaches the caller.
        try
        {
            set();
            return true;
        }
        catch (COMException)
        {
            // Another program holds it open.
            return false;
        }
    }
}
