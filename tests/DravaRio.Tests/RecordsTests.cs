/*
 * Checks the records tab after one draw of twenty winners and one voided result, comparing the
 * on-screen row order with the results list reversed. Rows reads the visible rows from the scene
 * by position, and Search runs the filter field.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DravaRio.Tests
{
    public class RecordsTests
    {
        /// <summary>The names of the record rows on the page, top first (each row is a box named after its person).</summary>
        static string[] Rows(Show show)
        {
            // Rows are Image objects named after a result's person, so only names present in the
            // results are picked up. Sorting by y descending puts the top row first.
            var names = show.App.Service.Data.results.Select(r => r.personName).ToHashSet();
            return Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Where(i => names.Contains(i.name))
                .OrderByDescending(i => i.transform.position.y).Select(i => i.name).ToArray();
        }

        static void Search(Show show, string text)
        {
            var field = show.Field("按编号或姓名搜索");
            field.text = text; field.onEndEdit.Invoke(text); show.Frames();
        }

        [Fact]
        public void RecordsListNewestFirstFifteenAPageAndFilterByName()
        {
            using var show = new Show();
            // A batch of 20 gives 20 results in one draw, more than one 15-row page.
            show.App.Service.Mutate(d => d.prizes[0].batchSize = 20);
            show.Press(KeyCode.Space); show.Wait(2.4f); show.Wait(2.1f); show.Press(KeyCode.Return);
            show.App.NextRound();
            var results = show.App.Service.Data.results;
            Assert.Equal(20, results.Count);
            // Voiding the last result also adds a pending redraw task, as the summary line shows.
            show.App.Void(results[19], "缺席");
            show.App.View.ShowTab(3); show.Frames();
            Assert.True(show.Has(L.T("有效 ") + 19 + L.T("  /  作废 ") + 1 + L.T("  /  历史抽出 ") + 20 + L.T("  /  待补任务 ") + 1));
            var newest = show.App.Service.Data.results.AsEnumerable().Reverse().Select(r => r.personName).ToArray();
            // Newest first: page 1 holds results 20 down to 6, and page 2 holds the last five.
            Assert.Equal(newest.Take(15), Rows(show));
            Assert.True(show.Has(L.T("作废 · ") + "缺席"));
            Assert.True(show.Has("1 / 2" + L.T(" 页")));
            show.Click("下一页");
            Assert.Equal(newest.Skip(15), Rows(show));
            Assert.True(show.Has("2 / 2" + L.T(" 页")));

            // A search starts again at page 1 and ignores case.
            Search(show, newest[17].ToUpperInvariant());
            Assert.Equal(new[] { newest[17] }, Rows(show));
            Assert.True(show.Has("1 / 1" + L.T(" 页")));
            Search(show, "zzz");
            Assert.Empty(Rows(show));
            Assert.True(show.Has("1 / 1" + L.T(" 页")));
        }
    }
}
