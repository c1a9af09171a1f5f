using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Builds the window program's form as Launch does and reaches its private members by name, pumping
/// the message loop while the form's own awaits and timers run.
/// </summary>
static class StudioHost
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static string State { get { return Environment.GetEnvironmentVariable("GALVATIA_STUBS") ?? "/tmp/galvatia-stubs"; } }

    public static string Stub(string file) { return File.ReadAllText(Path.Combine(State, file)); }

    public static void StubFile(string file, string text)
    {
        string path = Path.Combine(State, file);
        if (text == null) File.Delete(path); else File.WriteAllText(path, text);
    }

    /// <summary>Clears the settings the program keeps, so each test starts as a first run.</summary>
    public static void ResetSettings() { Registry.CurrentUser.DeleteSubKeyTree(@"Software\PulseStudio", false); }

    /// <summary>
    /// Creates the form; disposing it also ends its worker and its compact window, which a test's
    /// form, disposed without being closed, would otherwise leave running for the next tests.
    /// </summary>
    public static Form Create()
    {
        var studio = (Form)Activator.CreateInstance(typeof(Studio), true);
        studio.Disposed += delegate
        {
            Get<IDisposable>(studio, "hardware").Dispose();
            Form compact = Get<Form>(studio, "compact");
            if (compact != null) compact.Dispose();
        };
        return studio;
    }

    /// <summary>Creates the form and shows it, which runs its start-up (Studio_Shown).</summary>
    public static Form Start()
    {
        Form studio = Create();
        studio.Show();
        Pump(500);
        return studio;
    }

    public static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        MethodInfo method = type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Get<T>(object target, string name)
    {
        Type type = target as Type ?? target.GetType();
        object owner = target is Type ? null : target;
        FieldInfo field = type.GetField(name, All);
        return (T)(field != null ? field.GetValue(owner) : type.GetProperty(name, All).GetValue(owner));
    }

    public static void Set(object target, string name, object value)
    {
        Type type = target as Type ?? target.GetType();
        type.GetField(name, All).SetValue(target is Type ? null : target, value);
    }

    public static void Pump(int milliseconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); }
    }

    /// <summary>Pumps until the condition holds or the time runs out; returns the condition.</summary>
    public static bool Until(Func<bool> done, int milliseconds = 20000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); }
        return done();
    }

    public static void Wait(object task)
    {
        var pending = (Task)task;
        Until(() => pending.IsCompleted, 60000);
        pending.GetAwaiter().GetResult();
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            T found = child as T;
            if (found != null && match(found)) return found;
            found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    public static Button Button(Control root, string text) { return Find<Button>(root, b => b.Text == text); }

    /// <summary>
    /// Answers the next visible form that matches (a modal dialog or a message box) from a timer, so
    /// the code under test can wait in its own modal loop meanwhile.
    /// </summary>
    public static void Answer(Func<Form, bool> match, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            Form open = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f));
            if (open == null) return;
            timer.Dispose();
            act(open);
        };
        timer.Start();
    }

    public static Control Page(Form studio, string title) { return Get<TabControl>(studio, "tabs").TabPages.Cast<TabPage>().First(p => p.Text == title); }
}
