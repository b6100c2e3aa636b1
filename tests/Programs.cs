using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The programs share the process's environment and screen, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs a program from the laid-out folder with a timer started first: each message box is read
// into Texts and closed; while none is open, the next step runs on the program's window, and
// once all have run, a window still open is closed and LeftOpen set.
public class Boxes
{
    public static readonly string Layout = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out"));
    public readonly List<string> Texts = new List<string>();
    public readonly object Result;
    public bool LeftOpen;
    readonly Queue<Action<Form>> steps;
    bool stepping;
    Exception failure;

    public Boxes(string program, object[] args, params Action<Form>[] steps)
    {
        this.steps = new Queue<Action<Form>>(steps);
        using (Timer timer = new Timer())
        {
            timer.Interval = 50;
            timer.Tick += Tick;
            timer.Start();
            Result = Assembly.LoadFile(Path.Combine(Layout, program)).EntryPoint.Invoke(null, args);
        }
        if (failure != null) throw failure;
    }

    void Tick(object sender, EventArgs e)
    {
        List<Form> forms = Application.OpenForms.Cast<Form>().ToList();
        Form box = forms.Find(f => f.GetType().Name == "MessageBoxForm");
        if (box != null)
        {
            Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
            box.Close();
        }
        else if (forms.Count > 0 && !stepping)
        {
            Form window = forms[0];
            stepping = true;
            LeftOpen = steps.Count == 0;
            if (LeftOpen) window.Close();
            else
            {
                Action<Form> step = steps.Dequeue();
                window.BeginInvoke((MethodInvoker)delegate
                {
                    try { step(window); }
                    catch (Exception ex) { failure = ex; window.Close(); }
                    stepping = false;
                });
            }
        }
    }
}
