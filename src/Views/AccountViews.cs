// TODO(#5): placeholder until the account and update views land.
using System.Windows;
using LorlaRa.Capture;

namespace LorlaRa.Views;

internal static class AccountViews
{
    public static void ChangePassword(AppModel model, Window owner) { }
}

internal static class UpdateView
{
    public static UIElement Changelog(List<string> changes) => new UIElement();
    public static UIElement Progress(Updates updates) => new UIElement();
}
