using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DravaRio;
using Xunit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DravaRio.Tests
{
    /// <summary>
    /// Boots the program as the Player does, through the engine stand-in's loop, in a fresh home
    /// folder: the default data root then lies inside it, whatever the working folder.
    /// </summary>
    public sealed class Show : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "dravario-test-" + Guid.NewGuid().ToString("N"));
        public LotteryApp App { get; private set; }
        public string Root => App.DataRoot;

        public Show(Action<string> prepare = null)
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            prepare?.Invoke(LotteryApp.DefaultDataRoot);
            PlayerHost.Boot(typeof(LotteryApp).Assembly);
            Frames(2);
            App = Object.FindAnyObjectByType<LotteryApp>();
        }

        public void Frames(int count = 1) { for (int i = 0; i < count; i++) PlayerHost.Step(); }

        /// <summary>Moves the clock forward and runs a frame.</summary>
        public void Wait(float seconds) { PlayerHost.Advance(seconds); Frames(); }

        public void Press(KeyCode key) { PlayerHost.Press(key); Frames(); }

        /// <summary>Clicks an interactable button by its object name or label, as the QA harness does.</summary>
        public void Click(string label)
        {
            var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b => b.interactable && (b.name == L.T(label) || b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.T(label)));
            Assert.True(button, "UI button not found: " + label);
            button.onClick.Invoke();
            Frames();
        }

        /// <summary>Starts a round with Space and quick-reveals it with Return once the guard allows.</summary>
        public void DrawToResults()
        {
            Press(KeyCode.Space); Wait(2.4f); Wait(2.1f); Press(KeyCode.Return);
            Assert.Equal(ShowPhase.Results, App.Phase);
            Frames();
        }

        public EventData Saved(bool rehearsal = true) => new StateStore(Root).Load(rehearsal);

        public static bool Enabled(string label) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .Any(b => b.interactable && (b.name == L.T(label) || b.GetComponentInChildren<TextMeshProUGUI>()?.text == L.T(label)));

        public bool Has(string label) => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Any(t => t.text == L.T(label));

        /// <summary>The product's name as the About tab shows it: the wordmark just above the byline.</summary>
        public string Wordmark()
        {
            App.View.ShowTab(6); Frames();
            var byline = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.text == "Alex Morgan  ·  " + Application.version);
            var texts = byline.transform.parent.GetComponentsInChildren<TextMeshProUGUI>();
            return texts[Array.IndexOf(texts, byline) - 1].text;
        }

        public TMP_InputField Field(string placeholder) => Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).First(f => ((TMP_Text)f.placeholder).text == L.T(placeholder));

        [DllImport("libc")] static extern int pipe(int[] fds);
        [DllImport("libc")] static extern int dup2(int from, int to);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern nint write(int fd, byte[] data, nint count);

        /// <summary>
        /// Puts the lines on this process's standard input, where the native picker reads the
        /// operator's answer.
        /// </summary>
        public static void Answer(params string[] lines)
        {
            var fds = new int[2]; pipe(fds);
            var bytes = Encoding.UTF8.GetBytes(string.Concat(lines.Select(l => l + "\n")));
            write(fds[1], bytes, bytes.Length); close(fds[1]);
            dup2(fds[0], 0); close(fds[0]);
        }

        public void Dispose()
        {
            PlayerHost.Reset();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
