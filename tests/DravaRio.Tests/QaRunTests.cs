using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DravaRio.Tests
{
    public class QaRunTests
    {
        /// <summary>
        /// Runs the Player as a child process, as an operator starts the QA run. Under the stand-in
        /// the product-name check fails by design, so the run exits 1, but every glyph check passes
        /// and nothing else is logged as an error.
        /// </summary>
        [Fact]
        public async Task GlyphQaRunWritesItsReportWithEveryGlyphCheckPassing()
        {
            var temp = Path.Combine(Path.GetTempPath(), "dravario-qa-" + Guid.NewGuid().ToString("N"));
            string output = Path.Combine(temp, "out"), data = Path.Combine(temp, "data");
            // The test project references the Player, so it is built beside this assembly.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "--qa-run", output, "--data-root", data, "--glyph-only" }) start.ArgumentList.Add(a);
            using var run = Process.Start(start);
            run.StandardInput.Close();
            _ = run.StandardError.ReadToEndAsync();
            var stdout = run.StandardOutput.ReadToEndAsync();
            Assert.True(run.WaitForExit(600_000), "the QA run did not end");
            var log = await stdout;
            try
            {
                Assert.Equal(1, run.ExitCode);
                Assert.Equal("{\"passed\":false,\"checks\":7}", File.ReadAllText(Path.Combine(output, "glyph-verification.json")));
                foreach (var check in new[] { "CJK uncommon and Latin combining character coverage", "supported supplementary CJK glyph prewarms intact",
                    "unsupported emoji consistently reported without UTF-16 narrowing", "unsupported supplementary codepoint reported intact" })
                    Assert.Contains("QA PASS: " + check, log);
                var errors = File.ReadAllText(Path.Combine(output, "runtime-errors.txt"));
                Assert.Equal(new[] { "QA FAILURE: renamed app has its icon and preserves the original activity directory" }, errors.Split('\n').Where(l => l.StartsWith("QA ")).ToArray());
                Assert.DoesNotContain("Exception", errors);
            }
            finally { Directory.Delete(temp, true); }
        }
    }
}
