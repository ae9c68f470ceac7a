/*
 * Prepares a throwaway install for each test: a fresh folder under the temp directory, a copy of
 * the stub main application, and a loopback HttpListener that serves files written by Serve or
 * ServeZip and records every requested path. Run writes a startup instruction, posts the updater
 * window to the single shared STA window thread, and blocks until that window closes, returning
 * the log text. Afterwards, tests inspect the folder, the recorded requests, state.json through
 * State and the stub's arguments through MainAppArguments. State and the window thread are shared
 * by all harness instances, so runs must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalmeNix.Tests
{
    /// <summary>
    /// One updater run as Program joins it: an instruction file, a temp install folder, a copy of
    /// stubs/main-app as the main executable, and the update files served from 127.0.0.1.
    /// </summary>
    internal sealed class UpdaterHarness : IDisposable
    {
        /// <summary>
        /// Parent of every run folder and of the redirected data folder that holds state.json.
        /// </summary>
        private static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "CalmeNix.Tests");
        /// <summary>
        /// Queue of work for the one window thread; Run adds to it and the thread started in the
        /// static constructor runs the items one after another.
        /// </summary>
        private static readonly BlockingCollection<Action> WindowThreadWork = new BlockingCollection<Action>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string wwwPath;
        private readonly string mainAppPath;

        static UpdaterHarness()
        {
            // state.json lives under LocalApplicationData, which follows XDG_DATA_HOME under Mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TestRoot, "data"));

            // Windows Forms under Mono serves one window thread only: every run's window lives on this one.
            var windowThread = new Thread(() =>
            {
                // Blocks while the queue is empty and never finishes, because nothing completes
                // the collection; the background flag keeps the thread from holding the test
                // process open.
                foreach (var work in WindowThreadWork.GetConsumingEnumerable())
                {
                    work();
                }
            });
            windowThread.IsBackground = true;
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
        }

        internal UpdaterHarness()
        {
            // A new GUID folder per harness keeps files from separate tests apart; Dispose deletes
            // the whole folder.
            Root = Path.Combine(TestRoot, Guid.NewGuid().ToString("N"));
            AppRoot = Path.Combine(Root, "app");
            wwwPath = Path.Combine(Root, "www");
            mainAppPath = Path.Combine(Root, "launcher", "main-app");
            Directory.CreateDirectory(AppRoot);
            Directory.CreateDirectory(wwwPath);
            Directory.CreateDirectory(Path.GetDirectoryName(mainAppPath));
            // The stub is looked up by walking five levels up from the test assembly's folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/main-app"), mainAppPath);
            // state.json sits at one path shared by every run, so it is removed here to start each
            // test with no stored state.
            File.Delete(StatePath);

            // Binding to port 0 lets the system choose a free port, which is read and released
            // before HttpListener takes it over.
            var portListener = new TcpListener(IPAddress.Loopback, 0);
            portListener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)portListener.LocalEndpoint).Port;
            portListener.Stop();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            // The request loop runs on a pool thread until Dispose closes the listener.
            Task.Run(() => ServeRequests());
        }

        internal static string StatePath
        {
            get
            {
                // Has to match where the updater places state.json once XDG_DATA_HOME points under
                // TestRoot.
                return Path.Combine(TestRoot, "data", UpdaterLocale.StateDirectoryName, "Updater", "state.json");
            }
        }

        internal string Root { get; }

        internal string AppRoot { get; }

        internal string BaseUrl { get; }

        /// <summary>
        /// Filled from the request thread under a lock, in the order the requests arrived, as paths
        /// without the leading slash.
        /// </summary>
        internal List<string> Requests { get; } = new List<string>();

        /// <summary>
        /// Set only when Run's timer had to close a window that was still open after a failure.
        /// </summary>
        internal bool StayedOpen { get; private set; }

        internal static string Sha256(byte[] content)
        {
            using (var sha256 = SHA256.Create())
            {
                // Gives lowercase hex with no separators, 64 characters for any input.
                return BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        internal static JObject State()
        {
            return JObject.Parse(File.ReadAllText(StatePath));
        }

        internal string AppPath(string relativePath)
        {
            var path = Path.Combine(AppRoot, relativePath);
            // Creates missing parent folders, so callers can write straight to nested paths such
            // as new/added.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>Serves the content under the path and returns its SHA-256.</summary>
        internal string Serve(string relativePath, string content)
        {
            var path = Path.Combine(wwwPath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            // The hash is taken from the bytes written to disk, so it matches exactly what the
            // listener will send.
            return Sha256(File.ReadAllBytes(path));
        }

        /// <summary>Serves a zip of the entries under the path and returns its SHA-256.</summary>
        internal string ServeZip(string relativePath, params string[] entryNamesAndContents)
        {
            var path = Path.Combine(wwwPath, relativePath);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Arguments alternate entry name and text: ("a.txt", "a", "b/b.txt", "b") gives
                // two entries.
                for (var index = 0; index < entryNamesAndContents.Length; index += 2)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entryNamesAndContents[index]).Open()))
                    {
                        writer.Write(entryNamesAndContents[index + 1]);
                    }
                }
            }

            return Sha256(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Runs the updater on the instruction until its window closes, and returns the window's log.
        /// A window still open three seconds after a failure is closed here and noted in StayedOpen.
        /// </summary>
        internal string Run(JObject payload, bool appUpdate = false, bool dataUpdate = false, bool dataForce = false)
        {
            var instructionPath = Path.Combine(Root, "instruction.json");
            // AppRoot and the stub path come from this harness; channel is always beta, and the
            // flags and payload come from the test.
            File.WriteAllText(instructionPath, JsonConvert.SerializeObject(new StartupInstruction
            {
                AppRootPath = AppRoot,
                MainExecutablePath = mainAppPath,
                Channel = "beta",
                IsAppUpdateRequired = appUpdate,
                IsDataUpdateRequired = dataUpdate,
                IsDataForceUpdate = dataForce,
                Payload = payload
            }));

            string log = null;
            var closed = new ManualResetEventSlim();
            // Everything that touches the form runs on the window thread; only the log string and
            // the event come back to the test thread.
            WindowThreadWork.Add(() =>
            {
                var form = Program.CreateForm(instructionPath);
                // Relies on the form holding exactly one TextBox directly in its Controls, which
                // is the log.
                var logBox = form.Controls.OfType<TextBox>().Single();
                var ticksAfterFailure = 0;
                var timer = new System.Windows.Forms.Timer { Interval = 1000 };
                timer.Tick += (sender, e) =>
                {
                    // Counts only the ticks on which the failure text is already in the log, so
                    // the window is closed on the third such tick, two to three seconds after the
                    // failure appears.
                    if (logBox.Text.Contains("更新失败：") && ++ticksAfterFailure == 3)
                    {
                        StayedOpen = true;
                        form.Close();
                    }
                };
                form.FormClosed += (sender, e) =>
                {
                    timer.Dispose();
                    // The log is read before the event is set, so Run never returns before log has
                    // been assigned.
                    log = logBox.Text;
                    closed.Set();
                };
                timer.Start();
                Application.Run(form);
            });
            // A window that neither closes by itself nor shows the failure text fails the test
            // after 60 seconds.
            Assert.True(closed.Wait(60000), "The updater window did not close.");
            return log;
        }

        /// <summary>The arguments that the main executable got, or null when it was not started.</summary>
        internal string MainAppArguments()
        {
            var logPath = Path.Combine(Path.GetDirectoryName(mainAppPath), "main-app.log");
            // The stub writes main-app.log after it starts, so the file is polled every 100 ms for
            // up to about 5 seconds; if it never appears, the result is null.
            for (var attempt = 0; attempt < 50 && !File.Exists(logPath); attempt++)
            {
                Thread.Sleep(100);
            }

            return File.Exists(logPath) ? File.ReadAllText(logPath).Trim() : null;
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends the request
            // loop.
            listener.Close();
            Directory.Delete(Root, true);
        }

        private void ServeRequests()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Handles one request at a time, each written out in full before the next is
                    // accepted.
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                // The URL path maps straight onto the www folder: /files/a.txt is read from
                // www/files/a.txt.
                var relativePath = context.Request.Url.AbsolutePath.TrimStart('/');
                lock (Requests)
                {
                    Requests.Add(relativePath);
                }

                var path = Path.Combine(wwwPath, relativePath);
                if (File.Exists(path))
                {
                    var content = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    // Missing files get a 404 with an empty body; tests use this to make a
                    // download fail.
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }
    }
}
