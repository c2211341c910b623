// TODO(#8): placeholder until the editor panels land.
using System.Windows;
using LorlaRa.Editor;

namespace LorlaRa.Views;

internal static class EditorPanels
{
    public static UIElement SplitPanel(EditorModel editor, Action done) => new UIElement();
    public static UIElement LookPanel(EditorModel editor) => new UIElement();
    public static bool SaveVideoLook(EditorModel editor, Window owner) => false;
}
