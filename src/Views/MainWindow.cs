// TODO(#7): placeholder until the main window and the start land.
using System.Windows;

namespace LorlaRa.Views;

internal sealed class MainWindow : Window
{
    public void Dropped(string[] files, bool edit) { }
    public void EditFiles(string[]? files) { }
}

internal static class App
{
    [STAThread]
    public static void Main() { }
}
