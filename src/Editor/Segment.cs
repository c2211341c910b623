/*
 * One on-screen caption line as Captions.Segments reads it: a snapshot of the words Lo..Hi-1 of
 * the track, with the first and last word's times and the words joined by single spaces.
 */
namespace LorlaRa.Editor;

/// <summary>A caption line: its first word's index (Id), start, last word's start and text.</summary>
public sealed record Segment(int Id, double Start, double End, string Text)
{
    public int Lo => Id;
    /// <summary>The words in the line, counted as SetText and Delete count them.</summary>
    public int Count => Captions.Tokens(Text).Count;
    public int Hi => Lo + Count;
}
