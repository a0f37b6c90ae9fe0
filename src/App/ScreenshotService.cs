using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Apricot.Core.Services;

/// <summary>
/// Lives in the app rather than Apricot.Core because it needs the Windows screen API.
/// </summary>
public static class ScreenshotService
{
    /// <summary>
    /// The whole virtual screen (every monitor) as PNG bytes.
    /// </summary>
    public static byte[] CaptureScreenAsBytes()
    {
        var bounds = SystemInformation.VirtualScreen;
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
