using System.IO;
using System.Windows.Media.Imaging;

namespace RemoteDesktop.Admin.RemoteDisplay;

public static class FrameRenderer
{
    public static BitmapSource? Decode(byte[] jpeg)
    {
        try
        {
            using var ms = new MemoryStream(jpeg, false);
            // OnLoad reads all pixels before the stream is disposed. Freezing lets another thread,
            // such as the UI's, use the bitmap.
            var frame = new JpegBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception) { return null; }
    }
}
