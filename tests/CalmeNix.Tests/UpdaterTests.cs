/*
 * Runs the updater end to end through UpdaterHarness against local files and a loopback server,
 * then checks the install folder, the requested paths, state.json and the arguments the stub main
 * application received. The tests cover a run with no update, release-note rendering, file-by-file
 * and full-zip data updates, an app update that replaces the install folder, and failures in the
 * instruction or the manifest. Each failure test also checks what is written to state and whether
 * the main application is still started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalmeNix.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test gets
    /// its own harness, folder and port.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        private readonly UpdaterHarness harness = new UpdaterHarness();

        public void Dispose()
        {
            harness.Dispose();
        }

        [Fact]
        public void InstructionWithoutUpdateStartsTheMainApplication()
        {
            // No update flag is set, so the updater only needs to launch the main application.
            harness.Run(new JObject());

            Assert.Equal("--skip-startup-update", harness.MainAppArguments());
        }

        [Fact]
        public void ReleaseNotesOfBothPackagesAreRenderedAppFirst()
        {
            // Builds the HTML directly, without opening a window, from a payload that holds only
            // release notes.
            var html = MarkdownHtmlBuilder.Build(new StartupInstruction
            {
                Payload = JObject.Parse(@"{ ""app"": { ""release_notes"": ""# 主程序 2.0"" },
                    ""data_package"": { ""release_notes"": ""- 新数据"" } }")
            });

            Assert.Contains("charset=\"utf-8\"", html);
            Assert.Contains("<h1>主程序 2.0</h1>", html);
            Assert.Contains("<li>新数据</li>", html);
            // The app notes come before the data-package notes when the first h1 sits before the
            // first li.
            Assert.True(html.IndexOf("<h1>", StringComparison.Ordinal) < html.IndexOf("<li>", StringComparison.Ordinal));
        }

        [Fact]
        public void DataPackageIsUpdatedFileByFile()
        {
            // Sets up each case the manifest covers: unchanged, changed, removed by an operation,
            // and renamed over a stale file.
            File.WriteAllText(harness.AppPath("same.txt"), "same");
            File.WriteAllText(harness.AppPath("changed.txt"), "old");
            File.WriteAllText(harness.AppPath("legacy.txt"), "legacy");
            File.WriteAllText(harness.AppPath("renamed_old.txt"), "kept");
            File.WriteAllText(harness.AppPath("renamed.txt"), "stale");
            // Here base_url ends in a slash; other tests leave it off, and downloads are expected
            // to work either way.
            var manifest = new JObject
            {
                ["base_url"] = harness.BaseUrl + "/files/",
                ["files"] = new JArray(
                    new JObject { ["path"] = "new/added.txt", ["sha256"] = harness.Serve("files/new/added.txt", "added") },
                    new JObject { ["path"] = "same.txt", ["sha256"] = harness.Serve("files/same.txt", "same") },
                    new JObject
                    {
                        ["path"] = "changed.txt",
                        ["sha256"] = harness.Serve("elsewhere/changed.txt", "new"),
                        ["url"] = harness.BaseUrl + "/elsewhere/changed.txt"
                    },
                    new JObject { ["path"] = "renamed.txt", ["sha256"] = UpdaterHarness.Sha256(Encoding.UTF8.GetBytes("kept")) }),
                ["operations"] = new JArray(
                    new JObject { ["action"] = "delete", ["path"] = "legacy.txt" },
                    new JObject { ["action"] = "rename", ["path"] = "renamed_old.txt", ["target_path"] = "renamed.txt", ["overwrite_target"] = true })
            };
            var payload = new JObject
            {
                ["data_package"] = new JObject
                {
                    ["version"] = "7",
                    ["manifest_url"] = harness.BaseUrl + "/manifest.json",
                    ["manifest_sha256"] = harness.Serve("manifest.json", manifest.ToString())
                }
            };

            harness.Run(payload, dataUpdate: true);

            Assert.Equal("added", File.ReadAllText(harness.AppPath("new/added.txt")));
            Assert.Equal("new", File.ReadAllText(harness.AppPath("changed.txt")));
            Assert.Equal("kept", File.ReadAllText(harness.AppPath("renamed.txt")));
            Assert.False(File.Exists(harness.AppPath("legacy.txt")));
            Assert.False(File.Exists(harness.AppPath("renamed_old.txt")));
            // Files whose local content already matches, such as same.txt and renamed.txt after
            // the rename, are never requested, and the downloads follow manifest order.
            Assert.Equal(new[] { "manifest.json", "files/new/added.txt", "elsewhere/changed.txt" }, harness.Requests);
            var state = UpdaterHarness.State();
            Assert.Equal("7", (string)state["data_version"]);
            Assert.Equal("beta", (string)state["channel"]);
            // The manifest is cached byte for byte at the path that state records.
            Assert.Equal(manifest.ToString(), File.ReadAllText((string)state["manifest_cache_path"]));
            Assert.Equal("--skip-startup-update", harness.MainAppArguments());
        }

        [Fact]
        public void DataPackageOverTheThresholdIsReplacedByTheFullZip()
        {
            File.WriteAllText(harness.AppPath("Main.exe"), "v1");
            // Neither manifest file exists locally, so two files would need downloading.
            var manifest = new JObject
            {
                ["base_url"] = harness.BaseUrl + "/files",
                ["files"] = new JArray(
                    new JObject { ["path"] = "a.txt", ["sha256"] = UpdaterHarness.Sha256(Encoding.UTF8.GetBytes("a")) },
                    new JObject { ["path"] = "b/b.txt", ["sha256"] = UpdaterHarness.Sha256(Encoding.UTF8.GetBytes("b")) })
            };
            var payload = new JObject
            {
                ["data_package"] = new JObject
                {
                    ["version"] = "8",
                    ["manifest_url"] = harness.BaseUrl + "/manifest.json",
                    ["zip_threshold"] = 1,
                    ["full_zip_url"] = harness.BaseUrl + "/data.zip",
                    ["full_zip_sha256"] = harness.ServeZip("data.zip", "a.txt", "a", "b/b.txt", "b")
                }
            };
            // No manifest_sha256 is given for this package.
            harness.Serve("manifest.json", manifest.ToString());

            harness.Run(payload, dataUpdate: true);

            Assert.Equal("a", File.ReadAllText(harness.AppPath("a.txt")));
            Assert.Equal("b", File.ReadAllText(harness.AppPath("b/b.txt")));
            // Main.exe is not in the zip and is left untouched, so the zip does not wipe the
            // install folder.
            Assert.Equal("v1", File.ReadAllText(harness.AppPath("Main.exe")));
            // After the manifest only the zip is fetched; no single file is requested.
            Assert.Equal(new[] { "manifest.json", "data.zip" }, harness.Requests);
            Assert.Equal("8", (string)UpdaterHarness.State()["data_version"]);
        }

        [Fact]
        public void AppPackageReplacesTheInstallFolderBeforeTheDataAndClearsTheLastFailure()
        {
            // Starts from a recorded failed app update, which a successful run has to clear.
            File.WriteAllText(UpdaterHarness.StatePath, "{ \"last_failed_app_version\": \"1.9\", \"last_failed_app_update_time\": \"2026-01-01 00:00:00\" }");
            File.WriteAllText(harness.AppPath("old.dll"), "old");
            // A process started from inside the install folder, running for 60 seconds, which the
            // app update has to get past.
            File.Copy("/bin/sleep", harness.AppPath("running"));
            var running = Process.Start(harness.AppPath("running"), "60");
            var payload = new JObject
            {
                ["app"] = new JObject
                {
                    ["version"] = "2.0",
                    ["download_url"] = harness.BaseUrl + "/app.zip",
                    ["sha256"] = harness.ServeZip("app.zip", "Main.exe", "v2", "lib/x.dll", "x")
                },
                ["data_package"] = new JObject
                {
                    ["manifest_url"] = harness.BaseUrl + "/manifest.json",
                    ["manifest_sha256"] = harness.Serve("manifest.json", new JObject
                    {
                        ["base_url"] = harness.BaseUrl,
                        ["files"] = new JArray(new JObject { ["path"] = "data/d.txt", ["sha256"] = harness.Serve("data/d.txt", "d") })
                    }.ToString())
                }
            };

            harness.Run(payload, appUpdate: true, dataUpdate: true);

            Assert.True(running.HasExited);
            // Directory.GetFiles lists only the top level, so Main.exe as the only file shows that
            // old.dll and running are gone.
            Assert.Equal(new[] { "Main.exe" }, Array.ConvertAll(Directory.GetFiles(harness.AppRoot), Path.GetFileName));
            Assert.Equal("x", File.ReadAllText(harness.AppPath("lib/x.dll")));
            // The data file survives in the replaced folder, which shows the data package was
            // applied after the app.
            Assert.Equal("d", File.ReadAllText(harness.AppPath("data/d.txt")));
            var state = UpdaterHarness.State();
            Assert.Equal(string.Empty, (string)state["last_failed_app_version"]);
            Assert.Equal(string.Empty, (string)state["last_failed_app_update_time"]);
            Assert.Equal("--skip-startup-update", harness.MainAppArguments());
        }

        [Fact]
        public void AppUpdateWithoutDownloadUrlFailsAndStartsTheFallback()
        {
            // The app section has a version but no download_url.
            var log = harness.Run(new JObject { ["app"] = new JObject { ["version"] = "2.0" } }, appUpdate: true);

            Assert.Contains("更新失败：主程序更新缺少下载地址。", log);
            var state = UpdaterHarness.State();
            Assert.Equal("2.0", (string)state["last_failed_app_version"]);
            Assert.NotEqual(string.Empty, (string)state["last_failed_app_update_time"]);
            // After an app failure the main application is started with the fallback argument
            // instead.
            Assert.Equal("--fallback-autoupdater", harness.MainAppArguments());
        }

        [Theory]
        [InlineData(false, "--skip-startup-update")]
        [InlineData(true, null)]
        public void FailedDataUpdateIsRecordedAndOnlyAForcedOneStopsTheStart(bool forced, string expectedArguments)
        {
            // missing.json is never served, so fetching the manifest gets a 404.
            var payload = new JObject
            {
                ["data_package"] = new JObject { ["version"] = "7", ["manifest_url"] = harness.BaseUrl + "/missing.json" }
            };

            harness.Run(payload, dataUpdate: true, dataForce: forced);

            var state = UpdaterHarness.State();
            Assert.Equal("7", (string)state["last_failed_data_version"]);
            Assert.NotEqual(string.Empty, (string)state["last_failed_data_update_time"]);
            // Unforced: the main application still starts normally. Forced: it is not started at
            // all, and MainAppArguments returns null after its wait.
            Assert.Equal(expectedArguments, harness.MainAppArguments());
            // Only a forced failure leaves the window open until the harness timer closes it.
            Assert.Equal(forced, harness.StayedOpen);
        }

        [Theory]
        [InlineData("a.txt", "0000", true, "文件校验失败：a.txt")]
        [InlineData("../x.txt", null, true, "文件路径超出安装目录：../x.txt")]
        [InlineData("a.txt", null, false, "manifest 缺少可用的文件下载地址。")]
        public void BrokenManifestFailsTheDataUpdate(string path, string sha256, bool withBaseUrl, string expectedError)
        {
            harness.Serve("files/a.txt", "a");
            harness.Serve("x.txt", "x");
            var manifest = new JObject
            {
                ["base_url"] = withBaseUrl ? harness.BaseUrl + "/files" : null,
                ["files"] = new JArray(new JObject { ["path"] = path, ["sha256"] = sha256 })
            };
            harness.Serve("manifest.json", manifest.ToString());
            var payload = new JObject
            {
                ["data_package"] = new JObject { ["version"] = "9", ["manifest_url"] = harness.BaseUrl + "/manifest.json" }
            };

            var log = harness.Run(payload, dataUpdate: true);

            Assert.Contains("更新失败：" + expectedError, log);
            // ../x.txt taken from AppRoot would land in Root, so this checks that nothing was
            // written there.
            Assert.False(File.Exists(Path.Combine(harness.Root, "x.txt")));
            Assert.Equal("9", (string)UpdaterHarness.State()["last_failed_data_version"]);
        }
    }
}
