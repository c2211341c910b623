/*
 * A stand-in for the sign tracker SignEngine.exe, which can't be had here. It speaks the tracker's
 * protocol but recognises nothing: it prints {"ready":true}, then reads
 * frames on stdin, each a line "frame TIME WIDTH HEIGHT" followed by WIDTH x HEIGHT x 4 bytes of
 * BGRA, and answers each with one line {"time":TIME,"signing":…,"points":[[x,y],…]} computed from
 * the pixels: signing is motion against the last frame, the points are where the brightest pixels
 * are and, while signing, where the moving ones are, in fractions of the frame. It ends at the end
 * of its input.
 */
using System.Globalization;
using System.Text;

var input = Console.OpenStandardInput();
var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };
output.WriteLine("{\"ready\":true}");
output.Flush();

byte[]? last = null;
while (ReadLine(input) is { } header)
{
    var parts = header.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length != 4 || parts[0] != "frame") continue;
    double time = double.Parse(parts[1], CultureInfo.InvariantCulture);
    int width = int.Parse(parts[2], CultureInfo.InvariantCulture);
    int height = int.Parse(parts[3], CultureInfo.InvariantCulture);
    var pixels = new byte[width * height * 4];
    if (!ReadAll(input, pixels)) break;

    // Luma of each pixel; a pixel "moves" when its luma changed by more than 24 since the last
    // frame, and the frame shows signing when more than 0.2% of its pixels moved.
    var luma = new byte[width * height];
    for (int i = 0; i < luma.Length; i++)
        luma[i] = (byte)((pixels[4 * i] * 29 + pixels[4 * i + 1] * 150 + pixels[4 * i + 2] * 77) >> 8);
    int brightest = luma.Length > 0 ? luma.Max() : 0;
    var (bx, by, _) = Centroid(width, height, i => luma[i] >= brightest - 8);
    var (mx, my, moved) = last?.Length == luma.Length
        ? Centroid(width, height, i => Math.Abs(luma[i] - last[i]) > 24)
        : (0, 0, 0);
    bool signing = moved > luma.Length / 500;
    last = luma;

    var points = new StringBuilder(Point(bx, by));
    if (signing) points.Append(',').Append(Point(mx, my));
    output.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{{\"time\":{time:R},\"signing\":{(signing ? "true" : "false")},\"points\":[{points}]}}"));
    output.Flush();
}

// The mean position of the pixels that match, in fractions of the frame, and how many matched.
static (double X, double Y, int Count) Centroid(int width, int height, Func<int, bool> match)
{
    double sx = 0, sy = 0;
    int n = 0;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            if (match(y * width + x)) { sx += x + 0.5; sy += y + 0.5; n++; }
    return n == 0 ? (0.5, 0.5, 0) : (sx / n / width, sy / n / height, n);
}

static string Point(double x, double y) => string.Create(CultureInfo.InvariantCulture, $"[{x:0.###},{y:0.###}]");

// One header line, or null at the end of the input.
static string? ReadLine(Stream s)
{
    var line = new StringBuilder();
    for (int b = s.ReadByte(); ; b = s.ReadByte())
    {
        if (b < 0) return line.Length > 0 ? line.ToString() : null;
        if (b == '\n') return line.ToString().TrimEnd('\r');
        line.Append((char)b);
    }
}

static bool ReadAll(Stream s, byte[] buffer)
{
    int got = 0;
    while (got < buffer.Length)
    {
        int n = s.Read(buffer, got, buffer.Length - got);
        if (n <= 0) return false;
        got += n;
    }
    return true;
}
