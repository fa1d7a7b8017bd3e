/*
 * Draws onto a BGRA frame at a screen origin and may return a capture rectangle.
 */
using CaptureRect = BelneTor.Capture.CaptureRect;

namespace BelneTor.Client.Services;

public interface IFrameOverlay
{
    CaptureRect? Draw(byte[] bgra, int width, int height, int screenX, int screenY);
}
