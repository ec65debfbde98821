/*
 * Tests the start screen and the paths that lead from it, on the shared UI thread in Ui. The menu
 * must list four buttons in order from top to bottom. The exam wizard must pass through its pages,
 * each advanced with butNext, and reach the polygraph window before returning home. The tutorial
 * must open and close.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using USBPolygraph2;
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

    [Fact]
    public void ExamWizard_PagesInOrder_ReachPolygraphWindow()
    {
        StartupMenuForm menu = Ui.Wait<StartupMenuForm>();
        Ui.Do(() => menu.Controls.OfType<Button>().First(b => b.Text == "Exam Wizard").PerformClick());
        Form page = null;
        // ExamPrep appears twice because the wizard shows a second, separate ExamPrep page. The
        // search skips the page found just before it.
        foreach (Type t in new[] { typeof(CaseInfo), typeof(Questions), typeof(ExamPrep), typeof(ExamPrep) })
        {
            Form last = page;
            // Tries up to 100 times, pumping messages for about 100 ms after each try. The loop
            // continues while nothing is found or the only match is still the previous page.
            for (int i = 0; i < 100 && (page == last || page == null); i++, Ui.Pump(100))
                page = Ui.Do(() => Ui.Frame().MdiChildren.FirstOrDefault(f => f.GetType() == t && f != last));
            Form p = page;
            Assert.NotNull(p);
            Ui.Do(() => ((Button)p.Controls.Find("butNext", true)[0]).PerformClick());
        }
        PolygraphForm poly = Ui.Wait<PolygraphForm>();
        // Returning home leaves the menu showing for the tests that run after this one.
        Ui.Do(() => Ui.Frame().BeginInvoke(new Action(Ui.Frame().exitExamToHome)));
    }

    [Fact]
    public void Tutorial_Opens()
    {
        Ui.Do(() => TutorialForm.ShowTutorial(Ui.Frame()));
        TutorialForm tut = Ui.Wait<TutorialForm>();
        Ui.Do(() => tut.Close());
    }
}
