using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace DravaRio.Tests
{
    public class QaRunTests
    {
        static string Source([CallerFilePath] string file = "") => file;

        /// <summary>
        /// Runs the Player as a child process, as an operator starts the QA run. Under the stand-in
        /// the product-name check fails by design, so the run exits 1, but every glyph check passes
        /// and nothing else is logged as an error.
        /// </summary>
        [Fact]
        public void GlyphQaRunWritesItsReportWithEveryGlyphCheckPassing()
        {
            // The repository holds the test assembly, unless the build went to another artifacts
            // folder; then this source file's own place tells.
            var repo = AppContext.BaseDirectory;
            while (repo != null && !Directory.Exists(Path.Combine(repo, "stubs", "Player"))) repo = Path.GetDirectoryName(repo);
            repo ??= Path.GetFullPath(Path.Combine(Source(), "..", "..", ".."));
            var temp = Path.Combine(Path.GetTempPath(), "dravario-qa-" + Guid.NewGuid().ToString("N"));
            string output = Path.Combine(temp, "out"), data = Path.Combine(temp, "data");
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { WorkingDirectory = repo, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            foreach (var a in new[] { "run", "--project", "stubs/Player", "--", "--qa-run", output, "--data-root", data, "--glyph-only" }) start.ArgumentList.Add(a);
            // Show points HOME at a throw-away folder; the build needs the user's own (NuGet cache).
            var home = File.ReadAllText("/proc/self/environ").Split('\0').FirstOrDefault(v => v.StartsWith("HOME="));
            if (home != null) start.Environment["HOME"] = home.Substring(5);
            using var player = Process.Start(start);
            player.StandardInput.Close();
            _ = player.StandardError.ReadToEndAsync();
            var stdout = player.StandardOutput.ReadToEndAsync();
            Assert.True(player.WaitForExit(600_000), "the QA run did not end");
            try
            {
                Assert.Equal(1, player.ExitCode);
                Assert.Equal("{\"passed\":false,\"checks\":7}", File.ReadAllText(Path.Combine(output, "glyph-verification.json")));
                foreach (var check in new[] { "CJK uncommon and Latin combining character coverage", "supported supplementary CJK glyph prewarms intact",
                    "unsupported emoji consistently reported without UTF-16 narrowing", "unsupported supplementary codepoint reported intact" })
                    Assert.Contains("QA PASS: " + check, stdout.Result);
                var errors = File.ReadAllText(Path.Combine(output, "runtime-errors.txt"));
                Assert.Equal(new[] { "QA FAILURE: renamed app has its icon and preserves the original activity directory" }, errors.Split('\n').Where(l => l.StartsWith("QA ")).ToArray());
                Assert.DoesNotContain("Exception", errors);
            }
            finally { Directory.Delete(temp, true); }
        }
    }
}
