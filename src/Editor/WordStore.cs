/*
 * Keeps a Captions object as JSON under the app's data folder, in a file named from the SHA-256 of
 * the transcript text it belongs to. It also defines the Word and LineInfo types that are stored
 * in that file. Save and Load ignore errors, so a failed save is silent and a failed or missing
 * load gives null. Word and LineInfo each offer Clone for deep copies and Same for field-by-field
 * comparison, and Word hands its A to LineInfo for both.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorlaRa.Editor;

/// <summary>
/// A transcript's word timings and per-line styling, kept on this computer in a file of their own,
/// found again by a fingerprint of the transcript's text.
/// </summary>
public static class WordStore
{
    private static string Folder
    {
        get
        {
            var d = Path.Combine(AppInfo.DataFolder, "Word timing");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>One text's file, named for the start of the text's SHA-256.</summary>
    private static string FileFor(string text) =>
        Path.Combine(Folder, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32] + ".json");

    /// <summary>
    /// Any change to the text, even one character, gives a different file name, so earlier timings
    /// are only found for identical text.
    /// </summary>
    public static void Save(Captions captions, string fileText)
    {
        try { File.WriteAllText(FileFor(fileText), JsonSerializer.Serialize(captions)); }
        catch (Exception) { }
    }

    public static Captions? Load(string fileText)
    {
        try
        {
            var path = FileFor(fileText);
            return File.Exists(path) ? JsonSerializer.Deserialize<Captions>(File.ReadAllText(path)) : null;
        }
        catch (Exception) { return null; }
    }
}

/// <summary>One word of a caption, when it was spoken, and how it is to be shown on its own.</summary>
public sealed class Word
{
    // Short names keep the saved file small for long transcripts.
    [JsonPropertyName("w")]
    public string W { get; set; } = "";
    [JsonPropertyName("t")]
    public double T { get; set; }
    [JsonPropertyName("e")]
    public double? E { get; set; }
    [JsonPropertyName("j")]
    public bool? J { get; set; }
    [JsonPropertyName("b")]
    public bool? B { get; set; }
    [JsonPropertyName("n")]
    public bool? N { get; set; }
    [JsonPropertyName("a")]
    public LineInfo? A { get; set; }

    public Word() { }
    public Word(string w, double t) { W = w; T = t; }

    /// <summary>
    /// A deep copy: the LineInfo is cloned too, so editing the copy's A leaves the original alone.
    /// </summary>
    public Word Clone() => new() { W = W, T = T, E = E, J = J, B = B, N = N, A = A?.Clone() };

    /// <summary>Whether two words match in every field.</summary>
    public bool Same(Word o) => W == o.W && T == o.T && E == o.E && J == o.J && B == o.B && N == o.N &&
        (A == null ? o.A == null : o.A != null && A.Same(o.A));
}

/// <summary>A line's own appearance, what styled captions in another format keep that plain text can't.</summary>
public sealed class LineInfo
{
    [JsonPropertyName("color")]
    public string? Color { get; set; }                    // RGB RRGGBB
    [JsonPropertyName("assStyle")]
    public string? AssStyle { get; set; }
    [JsonPropertyName("assFields")]
    public Dictionary<string, string>? AssFields { get; set; }  // Layer, Name, Margins, Effect
    [JsonPropertyName("assTags")]
    public string? AssTags { get; set; }                  // tags that aren't colors, in order

    /// <summary>
    /// JsonIgnore keeps this computed flag out of the saved file.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Color == null && AssStyle == null && AssFields == null && AssTags == null;

    /// <summary>
    /// AssFields is copied into a new dictionary instead of being shared with the original.
    /// </summary>
    public LineInfo Clone() => new() { Color = Color, AssStyle = AssStyle,
        AssFields = AssFields == null ? null : new(AssFields), AssTags = AssTags };

    /// <summary>
    /// AssFields are compared by content in any order, but a null dictionary and an empty one count
    /// as different.
    /// </summary>
    public bool Same(LineInfo o) =>
        Color == o.Color && AssStyle == o.AssStyle && AssTags == o.AssTags &&
        (AssFields == null ? o.AssFields == null
         : o.AssFields != null && AssFields.Count == o.AssFields.Count &&
           AssFields.All(kv => o.AssFields.TryGetValue(kv.Key, out var v) && v == kv.Value));
}
