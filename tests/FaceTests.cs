/*
 * Drives the face window through the single UI thread that Ui provides. One test opens it from a
 * running interrogation and waits for its status to begin with "Simulated". It then turns the
 * polygraph form into a SessionData with one question covering every sample and expects face data
 * to be attached to that question. The other test sets a small model file and expects the same
 * "Simulated" fallback. Both read the status through Status, so they rely on that label's layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelrerio.Libs;
using USBPolygraph2;
using USBPolygraph2.UI;
using Xunit;

public class FaceTests
{
    /// <summary>
    /// Reads the label docked to Fill inside one of the form's top-level panels, which serves as
    /// the status text. First throws if no such label exists.
    /// </summary>
    static string Status(FaceVisionForm f)
    {
        return Ui.Do(() => f.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).First(l => l.Dock == DockStyle.Fill).Text);
    }

    static void WaitStatus(FaceVisionForm f, string start)
    {
        // Polls at most 100 times, pumping messages for about 100 ms each time, so the wait lasts
        // roughly 10 seconds. The assertion after the loop reports the last status text if it
        // never matched.
        for (int i = 0; i < 100 && !Status(f).StartsWith(start); i++) Ui.Pump(100);
        Assert.StartsWith(start, Status(f));
    }

    [Fact]
    public void FaceWindow_FromRunningExam_LogsSamplesPerQuestion()
    {
        StartupMenuForm menu = Ui.Wait<StartupMenuForm>();
        Ui.Do(() => menu.Controls.OfType<Button>().First(b => b.Text == "Open Interrogation").PerformClick());
        PolygraphForm poly = Ui.Wait<PolygraphForm>();
        Ui.Do(() => ((Button)poly.Controls.Find("butFacial", true)[0]).PerformClick());
        FaceVisionForm face = Ui.Wait<FaceVisionForm>();
        WaitStatus(face, "Simulated");
        // Leaves both windows running for about three seconds so that samples build up before the
        // form is captured.
        Ui.Pump(3000);
        SessionData sd = Ui.Do(() => SessionData.FromForm(poly));
        // The question runs from sample 0 to the last sample, so every face sample recorded during
        // the wait falls inside it.
        sd.Questions.Add(new SessionQuestion { Question = "Did you take the money?", Relevant = true, StartSample = 0, EndSample = sd.Samples.Count - 1 });
        FaceSessionLog.Attach(sd);
        Assert.True(sd.FaceUsed);
        Assert.True(sd.Questions.Last().FacialHasData);
        // The call is queued with BeginInvoke so that Do returns at once. The pump that follows
        // lets the exit run, and it is expected to dispose the face window.
        Ui.Do(() => Ui.Frame().BeginInvoke(new Action(Ui.Frame().exitExamToHome)));
        Ui.Pump(1000);
        Assert.True(Ui.Do(() => face.IsDisposed));
    }

    [Fact]
    public void ModelWithoutCamera_FallsBackToSimulated()
    {
        // A one-node ONNX model (Identity on a 1x3x192x192 float input): it loads, and no camera opens here.
        string model = Path.GetTempFileName();
        File.WriteAllBytes(model, Convert.FromBase64String(
            "CAc6UwoQCgF4EgF5IghJZGVudGl0eRIBZ1odCgF4EhgKFggBEhIKAggBCgIIAwoDCMABCgMIwAFiHQoBeRIYChYIARISCgIIAQoCCAMKAwjAAQoDCMABQgIQDQ=="));
        // The finally block puts back the default model name and deletes the temporary file, so
        // later tests see the normal setting.
        swSettings.Set("FaceModelFile", model);
        try
        {
            Ui.Do(() => FaceVisionForm.ShowWindow(null));
            FaceVisionForm face = Ui.Wait<FaceVisionForm>();
            WaitStatus(face, "Simulated");
            Ui.Do(() => FaceVisionForm.CloseWindow());
        }
        finally { swSettings.Set("FaceModelFile", "face_landmark.onnx"); File.Delete(model); }
    }
}
