/*
 * Turns on spell-checking for text boxes with a file of added words, and reuses one hidden box to
 * test any text. Adding a word appends it to that file, then re-enables the given boxes and the
 * hidden one so they reload the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace LorlaRa.Editor;

/// Spell-checking for the cue editor and Find, using the Windows spelling engine
/// and a custom dictionary of added words.
internal static class Spelling
{
    public static string DictionaryPath => Path.Combine(AppInfo.DataFolder, "Added words.lex");

    public static void Enable(TextBox box)
    {
        // The custom dictionary starts with a US English language tag.
        try
        {
            // If the file can't be written, the box still gets spell-checking, only without the
            // added words.
            if (!File.Exists(DictionaryPath))
                File.WriteAllText(DictionaryPath, "#LID 1033\n");
        }
        catch (IOException) { }

        box.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        SpellCheck.SetIsEnabled(box, true);

        var dictionaries = SpellCheck.GetCustomDictionaries(box);
        // Clearing first keeps repeated Enable calls, which is how Add refreshes boxes, from
        // stacking duplicate entries.
        dictionaries.Clear();
        if (File.Exists(DictionaryPath))
            dictionaries.Add(new Uri(DictionaryPath));
    }

    static TextBox? checker;

    /// Whether the text contains a word the spell checker flags, checked in a hidden box.
    public static bool HasTypo(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (checker == null) { checker = new TextBox(); Enable(checker); }
        checker.Text = text;
        return checker.GetNextSpellingErrorCharacterIndex(0, LogicalDirection.Forward) >= 0;
    }

    public static void Add(string word, params TextBox[] boxes)
    {
        // Strips surrounding punctuation, so "word," from a caption is stored as "word"; an empty
        // result is ignored.
        word = word.Trim().Trim('.', ',', '!', '?', ';', ':', '"', '\'', '(', ')');
        if (word.Length == 0) return;
        try { File.AppendAllText(DictionaryPath, word + "\n"); }
        catch (IOException) { return; }
        // The hidden checker is null until HasTypo first runs, so OfType drops it.
        foreach (var box in boxes.Append(checker).OfType<TextBox>()) Enable(box);
    }
}
