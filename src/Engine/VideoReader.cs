// TODO(#4): placeholder until the ffmpeg reader lands.
namespace LorlaRa.Engine;

public sealed class VideoReader : IDisposable
{
    public static VideoReader Open(string path) => throw new VideoException("Not written yet", null);
    public int Width { get; }
    public int Height { get; }
    public double FrameRate { get; }
    public double Duration { get; }
    public void Seek(double time) { }
    public VideoFrame? Next() => null;
    public void Dispose() { }
}

public sealed class VideoFrame
{
    public double Time { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels { get; } = [];
    public VideoFrame Scaled(int maxWidth, int maxHeight) => this;
}

public sealed class VideoException(string message, Exception? inner) : Exception(message, inner);
