/*
 * An integer rectangle used for crops, plan outputs and draw targets, where intersection yields
 * the overlap.
 */
using System;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Integer pixel rectangle
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public PixelRect Intersect(PixelRect other)
    {
        int left = Math.Max(X, other.X);
        int top = Math.Max(Y, other.Y);
        int right = Math.Min(X + Width, other.X + other.Width);
        int bottom = Math.Min(Y + Height, other.Y + other.Height);
        // No overlap returns the all-zero default, which IsEmpty reports as empty.
        return right <= left || bottom <= top ? default : new PixelRect(left, top, right - left, bottom - top);
    }
}
