/*
 * Drives the launcher and its helper programs from tests. FormDriver runs a LauncherForm on its
 * own STA thread and sends every read, call and click through Form.Invoke, reaching private fields
 * and methods by reflection. StandIn runs a program under mono and keeps its output lines so tests
 * can poll for them. Both must be disposed to stop the thread or process they started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RalmeVex.Tests {
    // Runs a LauncherForm on its own UI thread, as Program.Main does, from the test folder's
    // launcher.ini.
    sealed class FormDriver : IDisposable {
        public readonly LauncherForm Form;
        readonly Thread thread;

        public FormDriver(string launcherIni) {
            File.WriteAllText(Path.Combine(AppDir.Path, "launcher.ini"), launcherIni);
            // Removes any toml an earlier test left behind, so the form starts without one.
            File.Delete(Path.Combine(AppDir.Path, "tormetro10.toml"));
            var shown = new ManualResetEvent(false);
            LauncherForm form = null;
            thread = new Thread(() => {
                form = new LauncherForm();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Form is read only after Shown has fired, so by then the window exists and its handle
            // is ready for Invoke; if twenty seconds pass without it, the test fails.
            Assert.True(shown.WaitOne(20000), "the window did not open");
            Form = form;
        }

        public T Get<T>(string field) {
            return On(() => (T)typeof(LauncherForm)
                .GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread. Called from that thread, it
        /// runs the delegate directly, which lets Click and the tests nest Get inside On or Do.
        /// </summary>
        public T On<T>(Func<T> read) {
            return (T)Form.Invoke(read);
        }

        public void Do(Action action) {
            Form.Invoke(action);
        }

        // What the roster timer does every 10 s.
        public void QueryRoster() {
            Do(() => typeof(LauncherForm).GetMethod("QueryRoster", BindingFlags.NonPublic | BindingFlags.Instance)
                                         .Invoke(Form, null));
        }

        public void Click(string button) {
            Do(() => Get<Button>(button).PerformClick());
        }

        public void Dispose() {
            var game = Get<Process>("game");
            if (game != null) try { game.Kill(); } catch { }
            Do(Form.Close);
            // Closing ends Application.Run. The join gives up after twenty seconds rather than
            // hang the test run.
            thread.Join(20000);
        }

        public static void WaitFor(Func<bool> condition, string what, int ms = 20000) {
            var clock = Stopwatch.StartNew();
            // The condition is checked before the timeout and then every 100 ms, so a condition
            // that is already true returns at once.
            while (!condition()) {
                if (clock.ElapsedMilliseconds > ms) throw new TimeoutException(what);
                Thread.Sleep(100);
            }
        }

        public static string TempDir() {
            string dir = Path.Combine(Path.GetTempPath(), "rvx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // A stand-in run as its own process, its output lines kept.
    sealed class StandIn : IDisposable {
        public readonly Process Process;
        readonly List<string> lines = new List<string>();

        public StandIn(string exe, string args) {
            Process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
                UseShellExecute = false, RedirectStandardOutput = true });
            // The handler runs on a pool thread while Saw reads from the test thread, hence the
            // lock. The null Data that marks the end of output is dropped.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            Process.BeginOutputReadLine();
        }

        // A game stand-in in a folder of its own, started with the given config.
        public static StandIn Game(string toml) {
            string folder = FormDriver.TempDir();
            // Each game gets a copy of the exe in a fresh folder, so a host and a guest can run
            // side by side, each with its own tormetro10.toml.
            File.Copy(Path.Combine(AppDir.Path, "tormetro10.exe"), Path.Combine(folder, "tormetro10.exe"));
            File.WriteAllText(Path.Combine(folder, "tormetro10.toml"), toml);
            return new StandIn(Path.Combine(folder, "tormetro10.exe"), "");
        }

        public bool Saw(string text) {
            // Matches any line seen so far, not only lines printed since the last check.
            lock (lines) return lines.Exists(line => line.Contains(text));
        }

        public void WaitFor(string text) {
            FormDriver.WaitFor(() => Saw(text), text);
        }

        public void Dispose() {
            try { Process.Kill(); } catch { }
            Process.WaitForExit(10000);
        }
    }
}
