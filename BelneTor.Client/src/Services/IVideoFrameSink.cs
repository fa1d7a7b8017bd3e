/*
 * Receives BGRA frames until stopped, and exposes the frame count, file path, health and last
 * error.
 */
namespace BelneTor.Client.Services;

public interface IVideoFrameSink
{
    int FrameCount { get; }
    string FilePath { get; }
    bool IsHealthy { get; }
    string LastError { get; }
    void WriteFrame(byte[] bgraData, int width, int height);
    void Stop();
}
