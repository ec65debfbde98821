using System.Linq;
using System.Windows.Forms;
using USBPolygraph2.UI;
using Xunit;

public class StartTests
{
    [Fact]
    public void Form1_ShowsStartupMenuWithFourChoices()
    {
        StartupMenuForm menu = Ui.Wait<StartupMenuForm>();
        string[] choices = Ui.Do(() => menu.Controls.OfType<Button>().OrderBy(b => b.Top).Select(b => b.Text).ToArray());
        Assert.Equal(new[] { "Tutorial", "Exam Wizard", "Open Interrogation", "Open Saved Exam" }, choices);
    }
}
