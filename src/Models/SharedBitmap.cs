/*
 * Reference-counted holder for an SKBitmap that starts with one reference. Users call TryAddRef
 * before use and Release afterwards, and the last Release disposes the bitmap. Width and Height
 * are copied at construction, so they stay readable after disposal.
 */
using SkiaSharp;

namespace SolnoLix.Models;

public sealed class SharedBitmap
{
    private SKBitmap _bitmap;
    private int      _refCount = 1;

    public int Width  { get; }
    public int Height { get; }

    public SharedBitmap(SKBitmap bitmap)
    {
        _bitmap = bitmap;
        Width   = bitmap.Width;
        Height  = bitmap.Height;
    }

    public SKBitmap? Bitmap
    {
        // Returns null once the count has reached zero.
        get => Volatile.Read(ref _refCount) > 0 ? _bitmap : null;
    }

    public bool TryAddRef()
    {
        // Compare-and-swap retries, so a count that has already reached zero is never raised
        // again.
        while (true)
        {
            var current = Volatile.Read(ref _refCount);
            if (current <= 0) return false;
            if (Interlocked.CompareExchange(ref _refCount, current + 1, current) == current)
                return true;
        }
    }

    public void Release()
    {
        if (Interlocked.Decrement(ref _refCount) == 0)
        {
            // The Exchange clears the field, so the bitmap is disposed exactly once.
            var bitmap = Interlocked.Exchange(ref _bitmap, null!);
            bitmap?.Dispose();
        }
    }
}
