// TODO(#7): placeholder until the video stage, seek bar and side panel land.
using System.Windows.Controls;

namespace LorlaRa.Views;

internal sealed class VideoStage(AppModel model) : Grid
{
    public void Refresh() { }
}

internal sealed class TimelineBar(AppModel model) : Control
{
}

internal sealed class NextSteps(AppModel model) : Border
{
    public void Refresh() { }
}
