using System.Text;
using SkiaSharp;

namespace BelneTor.Client.Services;

/// <summary>
/// Writes frames into a Motion-JPEG AVI file without FFmpeg: the remote session's record button, and the
/// screen recorder's AVI choice when FFmpeg is missing. A frame of another size is scaled to the file's.
/// </summary>
public sealed class SessionRecorder : IVideoFrameSink
{
    private const int JpegQuality = 80;
    /// <summary>Position of the 'movi' fourcc; index offsets count from here.</summary>
    private const int MoviFourccOffset = 220;
    /// <summary>AVI 1.0 keeps sizes in 32 bits and many players stop reading past 2 GB.</summary>
    private const long MaxFileBytes = int.MaxValue - (1 << 20);

    private readonly object _lock = new();
    private readonly List<(uint Offset, uint Size)> _index = new();
    private FileStream? _file;
    private int _width, _height, _fps;
    private uint _largestChunk;
    private volatile string? _error;

    public bool IsRecording
    {
        get { lock (_lock) return _file != null; }
    }
    public int FrameCount
    {
        get { lock (_lock) return _index.Count; }
    }
    public string FilePath { get; private set; } = "";
    public bool IsHealthy => _error == null;
    public string LastError => _error ?? "";

    public bool Start(string path, int width, int height, int fps)
    {
        lock (_lock)
        {
            if (_file != null)
                return false;
            try
            {
                _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _error = ex.Message;
                return false;
            }
            FilePath = path;
            _width = width;
            _height = height;
            _fps = Math.Max(1, fps);
            WriteHeaders();
            return true;
        }
    }

    public void WriteFrame(byte[] bgraData, int width, int height)
    {
        var jpeg = Encode(bgraData, width, height);
        lock (_lock)
        {
            if (_file == null || _error != null)
                return;
            if (_file.Length + jpeg.Length + 8 + 16L * (_index.Count + 1) > MaxFileBytes)
            {
                _error = "AVI dosyası 2 GB sınırına ulaştı";
                return;
            }
            try
            {
                var offset = (uint)(_file.Position - MoviFourccOffset);
                WriteChunk("00dc", jpeg);
                _index.Add((offset, (uint)jpeg.Length));
                _largestChunk = Math.Max(_largestChunk, (uint)jpeg.Length);
            }
            catch (IOException ex)
            {
                _error = "Kayıt yazılamadı: " + ex.Message;
            }
        }
    }

    private byte[] Encode(byte[] bgra, int width, int height)
    {
        // The screen's alpha byte is not meaningful (X11 leaves it 0), so the frame is taken as opaque.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        unsafe
        {
            fixed (byte* pixels = bgra)
            {
                using var source = new SKPixmap(info, (IntPtr)pixels);
                if (width == _width && height == _height)
                {
                    using var data = source.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
                    return data.ToArray();
                }
                using var scaled = new SKBitmap(_width, _height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                using var target = scaled.PeekPixels();
                source.ScalePixels(target, SKFilterQuality.Medium);
                using var scaledData = target.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
                return scaledData.ToArray();
            }
        }
    }

    /// <summary>Writes the index and the final sizes and closes the file. Safe to call more than once.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (_file == null)
                return;
            try
            {
                var moviEnd = _file.Position;
                var index = new byte[16 * _index.Count];
                for (int i = 0; i < _index.Count; i++)
                {
                    Encoding.ASCII.GetBytes("00dc", 0, 4, index, i * 16);
                    BitConverter.TryWriteBytes(index.AsSpan(i * 16 + 4), 0x10u); // AVIIF_KEYFRAME
                    BitConverter.TryWriteBytes(index.AsSpan(i * 16 + 8), _index[i].Offset);
                    BitConverter.TryWriteBytes(index.AsSpan(i * 16 + 12), _index[i].Size);
                }
                WriteChunk("idx1", index);
                var fileEnd = _file.Position;
                _file.Position = 0;
                WriteHeaders(riffSize: (uint)(fileEnd - 8), moviSize: (uint)(moviEnd - MoviFourccOffset));
            }
            catch (IOException ex)
            {
                _error ??= "Kayıt kapatılamadı: " + ex.Message;
            }
            finally
            {
                _file.Dispose();
                _file = null;
            }
        }
    }

    private void WriteChunk(string fourcc, byte[] data)
    {
        var w = new BinaryWriter(_file!, Encoding.ASCII, leaveOpen: true);
        w.Write(Encoding.ASCII.GetBytes(fourcc));
        w.Write((uint)data.Length);
        w.Write(data);
        // RIFF chunks start on even offsets.
        if (data.Length % 2 == 1)
            w.Write((byte)0);
    }

    /// <summary>The RIFF/AVI header, main header, one MJPG video stream and the 'movi' list head, 224 bytes
    /// in all. Written with zero sizes at start and again with the real ones at stop.</summary>
    private void WriteHeaders(uint riffSize = 0, uint moviSize = 0)
    {
        var w = new BinaryWriter(_file!, Encoding.ASCII, leaveOpen: true);
        void Fourcc(string s) => w.Write(Encoding.ASCII.GetBytes(s));
        uint frames = (uint)_index.Count;

        Fourcc("RIFF"); w.Write(riffSize); Fourcc("AVI ");
        Fourcc("LIST"); w.Write(192u); Fourcc("hdrl");
        Fourcc("avih"); w.Write(56u);
        w.Write((uint)(1_000_000 / _fps)); // microseconds per frame
        w.Write(0u); w.Write(0u);
        w.Write(0x10u); // AVIF_HASINDEX
        w.Write(frames); w.Write(0u); w.Write(1u); w.Write(_largestChunk);
        w.Write(_width); w.Write(_height);
        w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u);

        Fourcc("LIST"); w.Write(116u); Fourcc("strl");
        Fourcc("strh"); w.Write(56u);
        Fourcc("vids"); Fourcc("MJPG");
        w.Write(0u); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u);
        w.Write(1u); w.Write((uint)_fps); // scale, rate: fps frames per second
        w.Write(0u); w.Write(frames); w.Write(_largestChunk);
        w.Write(uint.MaxValue); w.Write(0u); // default quality, variable-size samples
        w.Write((short)0); w.Write((short)0); w.Write((short)_width); w.Write((short)_height);
        Fourcc("strf"); w.Write(40u);
        w.Write(40u); w.Write(_width); w.Write(_height);
        w.Write((ushort)1); w.Write((ushort)24); Fourcc("MJPG");
        w.Write((uint)(_width * _height * 3));
        w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u);

        Fourcc("LIST"); w.Write(moviSize); Fourcc("movi");
        w.Flush();
    }
}
