// Test helper: one UI thread for the whole run, as the program has; work is invoked onto it.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using USBPolygraph2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ui
{
    static Form1 frame;

    /// <summary>Starts Form1 as Program does, once, on an STA thread.</summary>
    public static Form1 Frame()
    {
        if (frame != null) return frame;
        var ready = new ManualResetEvent(false);
        var t = new Thread(() =>
        {
            Application.EnableVisualStyles();
            frame = new Form1();
            frame.Shown += (a, b) => ready.Set();
            Application.Run(frame);
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        Assert.True(ready.WaitOne(30000), "Form1 did not show");
        return frame;
    }

    public static T Do<T>(Func<T> f) { return (T)Frame().Invoke(f); }
    public static void Do(Action a) { Frame().Invoke(a); }

    /// <summary>Waits until an open form of type T appears and returns it.</summary>
    public static T Wait<T>(Func<T, bool> when = null, int ms = 20000) where T : Form
    {
        for (int waited = 0; waited < ms; waited += 100)
        {
            T f = Do(() => Application.OpenForms.OfType<T>().FirstOrDefault(x => !x.IsDisposed && (when == null || when(x))));
            if (f != null) return f;
            Thread.Sleep(100);
        }
        throw new TimeoutException(typeof(T).Name + " did not open");
    }

    public static void Pump(int ms) { for (int i = 0; i < ms; i += 50) { Do(() => Application.DoEvents()); Thread.Sleep(50); } }
}
