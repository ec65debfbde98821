/*
 * Tests the polygraph polling loop, exam scoring, session files and reports, and the report portal
 * client. The polygraph tests poll SimulatedPolygraphBox through swPolyGraph. The exam test fills
 * Form1.myPolygraph by hand and scores fixed questions. The session tests round-trip one built
 * session through SessionFile, a PDF and the report window. For each portal test, xUnit constructs
 * a new PortalTests, which starts a local Python portal, points the ReportSite setting at it and
 * kills it in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pelrerio.Libs;
using USBPolygraph2;
using USBPolygraph2.UI;
using Xunit;

public class PolygraphTests
{
    [Fact]
    public void SimulatedBox_PolledData_GrowsInsideSensorRange()
    {
        var p = new swPolyGraph();
        p.Init(IntPtr.Zero);
        Assert.True(p.isUSBConnected());
        p.StartNewPolygraphExam();
        // Twenty polls spaced about 5 ms apart are expected to add exactly twenty samples. The
        // box's raw pulse is 74 ± 6 plus noise of up to ±1.5, which stays between about 66 and 82.
        for (int i = 0; i < 20; i++) { p.RequestDataFromPolygraph(); Thread.Sleep(5); }
        Assert.Equal(20, p.data.Count);
        var r = p.getMinMaxSensorValues();
        Assert.All(p.data, d => Assert.InRange(d.nBreath, r.nBreathMin, r.nBreathMax));
        Assert.All(p.data, d => Assert.InRange(d.nSkin, r.nSkinMin, r.nSkinMax));
        // Pulse is checked against a fixed lower bound of 40 and the model's maximum, while breath
        // and skin use both ends of the reported range.
        Assert.All(p.data, d => Assert.InRange(d.nPulse, 40, r.nPulseMax));
    }

    [Fact]
    public void Pause_StopsRecording_AndUnplugDisconnects()
    {
        var p = new swPolyGraph();
        p.Init(IntPtr.Zero);
        p.StartNewPolygraphExam();
        p.RequestDataFromPolygraph();
        p.bPause = true;
        // The poll made while paused must not add a sample, so only the first reading remains.
        p.RequestDataFromPolygraph();
        Assert.Single(p.data);
        // The box is static and shared by every test, so the finally block plugs it back in
        // whatever the assertion does. Without that, later tests would find no device.
        SimulatedPolygraphBox.Plugged = false;
        try { p.RequestDataFromPolygraph(); Assert.False(p.isUSBConnected()); }
        finally { SimulatedPolygraphBox.Plugged = true; }
    }

    [Fact]
    public void ExamEvent_IsStoredAtCurrentDataIndex()
    {
        var p = new swPolyGraph();
        p.Init(IntPtr.Zero);
        p.StartNewPolygraphExam();
        for (int i = 0; i < 3; i++) p.RequestDataFromPolygraph();
        swExamEvent ev = p.AddEvent(swExamEventType.BadBodyLanguage, 1);
        // Three polls fill indices 0, 1 and 2, and the event is expected to be anchored to the
        // last of them, index 2 (data.Count - 1).
        Assert.Equal(2, ev.nDataIndex);
        Assert.Same(ev, p.events.Last());
    }
}

public class ExamTests
{
    [Fact]
    public void Exam_BaselinesThenAnswer_EndsWithResult()
    {
        Form1.myPolygraph = new swPolyGraph();
        Form1.myPolygraph.Init(IntPtr.Zero);   // the program's polygraph stays connected for the window tests
        var exam = new swExamData(null, null, 0, 0, null, null);
        exam.AddQType(swExamDatum.QType.Q_CONTROL, "Have you ever lied?", true, true);
        exam.AddQType(swExamDatum.QType.Q_EXAM, "Did you take the money?", false, false);
        var p = Form1.myPolygraph;
        // Forty synthetic samples are added: pulse cycles from 70 to 76, skin rises from 1500 to
        // 1539 and breath from 2600 to 2717 in steps of 3.
        for (int i = 0; i < 40; i++) p.data.Add(new swPolyGraphData(70 + i % 7, 1500 + i, 2600 + 3 * i, 1, ""));
        exam.QData[0].bQuestionAsked = true; exam.QData[0].bResponse = false;
        exam.QData[0].nDataStartIndex = 0; exam.QData[0].nDataEndIndex = 19;
        // The control question is marked as asked with a false response over samples 0 to 19.
        // Computing baselines from it is expected to set the baseline and a bias of minus
        // BAD_BIAS.
        exam.CalculateBaseLines();
        Assert.True(p.bl_set);
        Assert.Equal(-swExamData.BAD_BIAS, p.bl_bias);
        exam.nCurExamDatum = 1;
        exam.QData[1].nDataStartIndex = 20; exam.QData[1].nDataEndIndex = 39;
        // The exam question covers samples 20 to 39. Once it is the current datum, scoring must
        // give it a verdict other than NONE.
        exam.CalculateDeception();
        Assert.NotEqual(swExamDatum.TRUTHLIE.NONE, exam.QData[1].QuestionResult);
    }
}

public class SessionTests
{
    static SessionData Sample()
    {
        var s = new SessionData { Subject = "Jane Roe", Case = "Lost keys", Device = 0 };
        for (int i = 0; i < 30; i++) s.Samples.Add(new SessionSample { TimeMs = i * 100, Pulse = 70 + i % 5, Skin = 1600 + i, Breath = 2600 + i });
        s.Questions.Add(new SessionQuestion { Question = "Did you hide the keys?", Relevant = true, AnswerYes = false, Result = SessionResult.Deceptive, StartSample = 5, EndSample = 20 });
        s.Events.Add(new SessionEvent { BodyLanguage = true, Sample = 7, TimeMs = 700 });
        return s;
    }

    [Fact]
    public void SaveThenOpen_GivesBackSession()
    {
        string path = Path.GetTempFileName();
        SessionFile.Write(path, Sample());
        SessionData back = SessionFile.Read(path);
        Assert.Equal("Jane Roe", back.Subject);
        Assert.Equal(30, back.Samples.Count);
        // Skin was stored as 1600 + i, so sample 2 must come back as 1602.
        Assert.Equal(1602, back.Samples[2].Skin);
        Assert.Equal(SessionResult.Deceptive, back.Questions[0].Result);
        Assert.Equal(7, back.Events[0].Sample);
    }

    [Fact]
    public void DamagedOrForeignFile_IsRefused()
    {
        string path = Path.GetTempFileName();
        SessionFile.Write(path, Sample());
        byte[] raw = File.ReadAllBytes(path);
        // XOR with 0x55 changes the byte 40 from the end. Reading the file must then fail, and so
        // must reading a plain two-line text file.
        raw[raw.Length - 40] ^= 0x55;
        File.WriteAllBytes(path, raw);
        Assert.ThrowsAny<Exception>(() => SessionFile.Read(path));
        File.WriteAllText(path, "hello\nworld\n");
        Assert.ThrowsAny<Exception>(() => SessionFile.Read(path));
    }

    [Fact]
    public void Report_IsWrittenAsPdf_WithSavedProfile()
    {
        var prof = new ReportProfile { CompanyName = "Acme Truth Ltd", ExaminerName = "Sam Examiner" };
        // Saving the profile is expected to make it ReportProfile.Current, which the PDF is then
        // built from.
        prof.Save();
        Assert.Equal("Acme Truth Ltd", ReportProfile.Current.CompanyName);
        string path = Path.Combine(Path.GetTempPath(), "report-test.pdf");
        ReportPdf.Create(path, Sample(), ReportProfile.Current, new ReportOptions { Sample = true });
        string text = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF", text);
        Assert.Contains("/Type /Page", text);
        // A session with no samples or questions must still produce a file that starts with the
        // PDF header.
        ReportPdf.Create(path, new SessionData { Subject = "No readings" }, ReportProfile.Current, new ReportOptions { Sample = true });
        Assert.StartsWith("%PDF", File.ReadAllText(path));
    }

    [Fact]
    public void ReportWindow_ChangedQuestionResult_IsOfferedForSaveOnClose()
    {
        SessionData s = Sample();
        s.FilePath = Path.GetTempFileName();
        SessionFile.Write(s.FilePath, s);
        ReportForm rf = Ui.Do(() => { var f = new ReportForm(s); f.Show(); return f; });
        // Picks the first entry of the four-item result box. The final assertion expects this
        // entry to be saved as Truthful.
        Ui.Do(() => rf.Controls.OfType<System.Windows.Forms.ComboBox>().First(c => c.Items.Count == 4).SelectedIndex = 0);
        // Closing raises a modal prompt. Invoke would not return until that prompt closed, which
        // would block the test thread that has to click it, so the close is queued with
        // BeginInvoke.
        Ui.Do(() => rf.BeginInvoke(new Action(rf.Close)));
        var ask = Ui.Wait<System.Windows.Forms.Form>(f => f.GetType().Name.Contains("MessageBox"), 5000);
        Ui.Do(() => ask.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text.Contains("Yes")).PerformClick());
        Ui.Pump(500);
        Assert.Equal(SessionResult.Truthful, SessionFile.Read(s.FilePath).Questions[0].ExaminerResult);
    }
}

public class PortalTests : IDisposable
{
    readonly Process portal;

    public PortalTests()
    {
        // Binding to port 0 lets the system choose a free port. The listener is then stopped so
        // the portal process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string script = Path.Combine(Path.GetDirectoryName(typeof(PortalTests).Assembly.Location), "../../../../stubs/portal/portal.py");
        portal = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port) { UseShellExecute = false });
        swSettings.Set("ReportSite", "http://localhost:" + port);
        // Tries to connect up to 50 times, 100 ms apart, which is about 5 seconds, and stops at
        // the first connection that succeeds. If none succeeds, the loop ends without failing.
        for (int i = 0; i < 50; i++)
        {
            try { using (var c = new TcpClient("localhost", port)) break; } catch { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Errors from Kill are ignored because the process may already have exited, as it does in
    /// PortalNotReachable_GivesNoConnection.
    /// </summary>
    public void Dispose() { try { portal.Kill(); } catch { } }

    [Fact]
    public void SignIn_Approved_ThenCreditRefusedAsUnpaid()
    {
        string err;
        var link = ReportAccount.StartSignIn(out err);
        Assert.NotNull(link);
        // Until the code is linked to an account, polling must report "pending".
        Assert.Equal("pending", ReportAccount.PollSignIn(link));
        using (var wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // Posts the sign-in code with an account email to the portal's link endpoint, which is
            // the approval step the next poll must see.
            wc.UploadString(ReportAccount.Site + "/reports/link", "code=" + link.Code + "&email=sam@example.test");
        }
        Assert.Equal("approved", ReportAccount.PollSignIn(link));
        Assert.True(ReportAccount.SignedIn);
        Assert.Equal("sam@example.test", ReportAccount.AccountEmail);
        bool charged;
        // A freshly linked account has no credits, so using a credit must fail with NO_CREDITS.
        Assert.False(ReportAccount.UseCredit(new SessionData(), "R1", "fp", out charged, out err));
        Assert.Equal("NO_CREDITS", err);
        ReportAccount.SignOut();
        Assert.False(ReportAccount.SignedIn);
    }

    [Fact]
    public void AppPing_ParsesPortalAnswer()
    {
        PolyStats.PingResult r = PolyStats.CheckIn(PolyStats.EV_APP_OPEN);
        Assert.True(r.Ok);
        // The portal's answer must parse, and its latest version must equal the running assembly's
        // file version.
        Assert.Equal(Form1.gAssemblyInfo.sFileVersion, r.LatestVersion);
    }

    [Fact]
    public void PortalNotReachable_GivesNoConnection()
    {
        // WaitForExit ensures that the port is closed before sign-in is tried, so the client must
        // return null with NO_CONNECTION.
        portal.Kill(); portal.WaitForExit();
        string err;
        Assert.Null(ReportAccount.StartSignIn(out err));
        Assert.Equal("NO_CONNECTION", err);
    }
}
