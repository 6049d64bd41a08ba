using System.Windows.Forms;
using NorveRio.Pos.Desktop;
using Xunit;

namespace NorveRio.Tests.Shell;

public class MenuTests
{
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    [Fact]
    public void CheckForUpdatesWithoutTheUpdaterSaysItCouldNotContactIt() => Ui.Run(async () =>
    {
        using var dialog = new UpdateForm(() => { });
        dialog.Show();

        await Ui.Until(() => All(dialog).OfType<Label>().Any(label => label.Text.StartsWith("Could not contact the update service.")));
        Assert.False(All(dialog).OfType<Button>().Single(button => button.Text == "Restart to install").Visible);
        dialog.Close();
    });
}
