/*
 * Holds one decoded picture with its size, stride, pixel format and timing. CreatePooled rents the
 * pixel array from the shared byte pool, and the first Dispose returns that array to the pool. The
 * pool may hand back a larger array than requested, so Data.Length can exceed the frame's bytes.
 */
using System.Buffers;

namespace RemoteDesktop.Shared.Video;

public class DecodedFrame : IDisposable
{
    private byte[]? _rentedBuffer;

    private bool _disposed;

    public int Width { get; set; }

    public int Height { get; set; }

    public int Stride { get; set; }

    public PixelFormat Format { get; set; }

    public byte[] Data { get; set; } = Array.Empty<byte>();

    public long Pts { get; set; }

    public int FrameNumber { get; set; }

    public double DecodeTimeMs { get; set; }

    public static DecodedFrame CreatePooled(int width, int height, PixelFormat format = PixelFormat.Bgra32)
    {
        int bytesPerPixel = format switch
        {
            PixelFormat.Bgr24 => 3,
            PixelFormat.Rgb24 => 3,
            _ => 4,
        };
        // Bgr24 and Rgb24 use 3 bytes per pixel and every other format uses 4. For example,
        // 1920x1080 Bgra32 gives a stride of 7680 and a rental of 8,294,400 bytes.
        int stride = width * bytesPerPixel;
        int size = stride * height;
        byte[] buffer = ArrayPool<byte>.Shared.Rent(size);
        return new DecodedFrame
        {
            _rentedBuffer = buffer,
            Data = buffer,
            Width = width,
            Height = height,
            Stride = stride,
            Format = format
        };
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            // Only frames made by CreatePooled own a rented array, so a Data array assigned
            // elsewhere is never returned to the pool.
            if (_rentedBuffer != null)
            {
                ArrayPool<byte>.Shared.Return(_rentedBuffer);
                _rentedBuffer = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
