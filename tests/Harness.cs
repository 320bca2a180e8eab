using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the program and its stand-ins the way ./run.sh loads them: the board library is in LD_PRELOAD, and
// the board is present when ALVONIX_RX_BOARD names it.
static class Harness {
    internal const string Dna = "0123456789ABCDEF01234567", Release = "abababababababababababababababababababababababababababababababab";
    internal const string Registered = Dna + "," + Release + ",000102030405060708090a0b0c0d0e0f";
    /// <summary>
    /// Same identity, different key, so only the AES response check fails.
    /// </summary>
    internal const string WrongKey = Dna + "," + Release + ",ffffffffffffffffffffffffffffffff";
    internal const string UnregisteredDna = "FEDCBA9876543210FEDCBA98", Unregistered = UnregisteredDna + "," + Release + ",000102030405060708090a0b0c0d0e0f";
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly BlockingCollection<Action> ui = UiThread();

    internal static void Board(string board) { Environment.SetEnvironmentVariable("ALVONIX_RX_BOARD", board); }

    // service.json beside the program, read as Program.Main reads it; null leaves no file
    internal static void Configure(string json) {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.json");
        // The error is cleared before reloading so a bad file from an earlier test does not
        // linger.
        if (json == null) File.Delete(path); else File.WriteAllText(path, json);
        Program.ConfigurationError = null;
        Program.LoadConfiguration();
    }

    internal static int Run(out string output, params string[] args) {
        // Arguments are joined with single spaces and no quoting, so none may contain a space.
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
        using (var process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"), string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })) {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    // signs a payload with the server stand-in's receipt key
    internal static byte[] Sign(byte[] payload) {
        using (var openssl = Process.Start(new ProcessStartInfo("openssl", "dgst -sha256 -sign stubs/receipt-key.pem") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })) {
            openssl.StandardInput.BaseStream.Write(payload, 0, payload.Length);
            // Closing stdin marks the end of the payload. Without it, openssl keeps waiting for
            // input.
            openssl.StandardInput.Close();
            var signature = new MemoryStream();
            openssl.StandardOutput.BaseStream.CopyTo(signature);
            openssl.WaitForExit();
            return signature.ToArray();
        }
    }

    // Mono's WinForms posts to the thread that made the first window, so every window lives on that one thread
    static BlockingCollection<Action> UiThread() {
        var jobs = new BlockingCollection<Action>();
        // The thread is a background thread so leftover jobs never keep the test run alive. It is
        // STA because WinForms needs it.
        var thread = new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    // shows the window and hands it to the test, as Program.Main would show it
    internal static void Window(Action<AuthForm> drive) {
        Exception failure = null;
        using (var done = new ManualResetEventSlim()) {
            ui.Add(() => {
                // Assertions thrown on the UI thread are caught and rethrown on the test thread.
                // done is set in finally so a failed test never hangs.
                try { using (var form = new AuthForm(null)) { form.Show(); drive(form); } } catch (Exception error) { failure = error; } finally { done.Set(); }
            });
            done.Wait();
        }
        if (failure != null) throw new Exception(failure.Message, failure);
    }

    internal static T Find<T>(Control root, string text) where T : Control {
        // First throws when no control has this text, so Find also asserts that a control exists.
        // The search includes nested controls.
        return Controls(root).OfType<T>().First(control => control.Text == text);
    }

    static IEnumerable<Control> Controls(Control root) {
        return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));
    }

    // clicks a button; a dialog that the click opens is handed to answer, which must close it
    internal static void Click(AuthForm form, string button, Action<Form> answer = null) {
        // PerformClick does not return while a modal dialog is open. A timer on the same UI thread
        // polls every 200 ms and answers the dialog once, stopping before the answer runs.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) => {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && open.Visible);
            if (dialog != null) { timer.Stop(); answer(dialog); }
        };
        if (answer != null) timer.Start();
        Find<Button>(form, button).PerformClick();
        timer.Dispose();
    }

    internal static void WaitFor(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.ElapsedMilliseconds < 30000, "the window did not get there in time");
            // DoEvents lets the window process posted work while the test waits on the UI thread.
            // The wait gives up after 30 s.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

// the server stand-in, one for each mode, stopped when the tests that use it are done
public sealed class Servers : IDisposable {
    readonly Dictionary<string, Process> running = new Dictionary<string, Process>();

    // starts the server in this mode once; returns its base address
    internal string Start(string mode) {
        // Production uses 18444 and every other mode uses 18443, so both servers can run at once.
        int port = mode == "production" ? 18444 : 18443;
        if (!running.ContainsKey(mode)) {
            running[mode] = Process.Start(new ProcessStartInfo("python3", string.Format("stubs/server.py --mode {0} --port {1} --cert stubs/tls.pem --key stubs/tls.key", mode, port)) { WorkingDirectory = Harness.Root, UseShellExecute = false, RedirectStandardOutput = true });
            // This waits for the "serving" line so that no request races server start-up.
            Assert.StartsWith("serving", running[mode].StandardOutput.ReadLine());
        }
        return "https://localhost:" + port + "/";
    }

    public void Dispose() { foreach (var server in running.Values) server.Kill(); }
}
