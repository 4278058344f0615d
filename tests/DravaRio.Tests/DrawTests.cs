/*
 * Runs draws through the key sequence and checks the state read back from disk, portrait pinning
 * in the image cache, voiding a winner with a replacement draw, and the CSV exports. The local
 * Draw helper asserts each phase in turn: Starting, Spinning, Revealing, then Results. The void
 * and CSV tests build on that helper. The replacement draw is finished with Return instead.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DravaRio.Tests
{
    public class DrawTests
    {
        /// <summary>Space starts, Space reveals after the guard, and the display completes by itself.</summary>
        static void Draw(Show show)
        {
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Starting, show.App.Phase);
            // Waiting 2.4 s is enough to leave Starting for Spinning.
            show.Wait(2.4f);
            Assert.Equal(ShowPhase.Spinning, show.App.Phase);
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Spinning, show.App.Phase); // the 2 s guard against a double press
            // Waiting 2.1 s passes the 2 s guard, so this Space reveals. Within 3.2 s the display
            // reaches Results by itself.
            show.Wait(2.1f);
            show.Press(KeyCode.Space);
            Assert.Equal(ShowPhase.Revealing, show.App.Phase);
            show.Wait(3.2f);
            Assert.Equal(ShowPhase.Results, show.App.Phase);
        }

        [Fact]
        public void DrawIsSavedBeforeItIsShownAndReadsBack()
        {
            using var show = new Show();
            var prize = show.App.SelectedPrize;
            Draw(show);
            // A new StateStore on the same root reads the file, so these checks prove the draw was
            // written to disk.
            var saved = new StateStore(show.Root).Load(true);
            var batch = Assert.Single(saved.batches);
            Assert.True(batch.displayed);
            Assert.Equal(prize.batchSize, batch.slots.Count);
            Assert.All(saved.results, r => Assert.Equal(prize.id, r.prizeId));
            // The distinct person count equals the result count, so no one won twice in the batch.
            Assert.Equal(saved.results.Count, saved.results.Select(r => r.personId).Distinct().Count());
        }

        [Fact]
        public void APortraitAskedForBesideMoreThan38PinnedOnesStaysAlive()
        {
            using var show = new Show();
            // 39 portraits are pinned, one more than 38. Asking for a 40th must keep both it and
            // every pinned one alive.
            var pinned = Enumerable.Range(1, 39).Select(i => "demo:" + i).ToList();
            show.App.Images.PinResults(pinned);
            foreach (var path in pinned) show.App.Images.Get(path, true);
            var other = show.App.Images.Get("demo:40", true);
            show.Frames();
            Assert.True(other);
            Assert.All(pinned, path => Assert.True(show.App.Images.Get(path, true)));
        }

        [Fact]
        public void VoidingAWinnerNeedsAReasonAndOpensOneReplacementDraw()
        {
            using var show = new Show();
            Draw(show);
            show.App.NextRound();
            // A reason of a single space is refused and leaves no pending replacement. The second
            // pass with a real reason then succeeds.
            foreach (var reason in new[] { " ", "缺席" })
            {
                show.App.View.ShowTab(3); show.Frames();
                show.Click("作废并补抽");
                show.Field("作废原因").text = reason;
                show.Click("确认作废并准备补抽");
                if (reason == " ")
                {
                    Assert.Equal(L.T("请填写作废原因"), show.App.Status);
                    Assert.Null(show.App.Service.Data.PendingReplacement);
                    show.App.View.CloseModal();
                }
            }
            // Exactly one result is invalid, and the pending replacement is for that result's
            // prize.
            var voided = show.App.Service.Data.results.Single(r => !r.valid);
            Assert.Equal(voided.prizeId, show.App.Service.Data.PendingReplacement.prizeId);
            show.Frames();
            // The replacement draw waits through the same timings and is finished with Return.
            show.Press(KeyCode.Space);
            show.Wait(2.4f); show.Wait(2.1f);
            show.Press(KeyCode.Return);
            Assert.Equal(ShowPhase.Results, show.App.Phase);
            var data = new StateStore(show.Root).Load(true);
            // The replacement takes the voided slot and a different person. The voided record
            // stays, marked invalid, and nothing remains pending.
            var replacement = data.results.Single(r => r.replacesId == voided.id);
            Assert.Equal(voided.slotId, replacement.slotId);
            Assert.NotEqual(voided.personId, replacement.personId);
            Assert.False(data.results.Single(r => r.id == voided.id).valid);
            Assert.Null(data.PendingReplacement);
        }

        [Fact]
        public void ExportsWinnersAndSummaryCsv()
        {
            using var show = new Show();
            Draw(show);
            show.App.View.ShowTab(5); show.Frames();
            show.Click("导出名单与统计");
            // Two files, sorted by path: the first must be the summary, and the other is parsed as
            // the winners list.
            var files = Directory.GetFiles(Path.Combine(show.Root, "Exports"), "*.csv").OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            Assert.StartsWith("summary_REHEARSAL_", Path.GetFileName(files[0]));
            var winners = CsvFiles.Parse(File.ReadAllText(files[1]));
            // One header row plus one row per result. Column 7 holds the person's name.
            Assert.Equal(1 + show.App.Service.Data.results.Count, winners.Count);
            Assert.Equal(show.App.Service.Data.results[0].personName, winners[1][7]);
        }
    }
}
