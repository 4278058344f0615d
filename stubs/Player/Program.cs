// Stand-in for the Unity player: the host's part of it and no more. It runs the engine stand-in's
// player loop over the program's assembly, turns keys typed in this terminal into key presses,
// quits through Application.Quit on Ctrl+C (so the program saves) and exits with the program's code.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;

static class Player
{
    static readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();

    static int Main()
    {
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; pending.Enqueue(() => Application.Quit(0)); };
        PlayerHost.Boot(Assembly.Load("DravaRio"));
        var clock = Stopwatch.StartNew();
        while (PlayerHost.Step())
        {
            // Keys are read between frames, on this thread, so the plugin's path prompt keeps the
            // terminal to itself while a frame runs.
            while (!Console.IsInputRedirected && Console.KeyAvailable)
            {
                var key = Console.ReadKey(true);
                if (Key(key) is KeyCode code) PlayerHost.Press(code);
            }
            while (pending.TryDequeue(out var action)) action();
            var frame = 1000.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
            var rest = frame - clock.Elapsed.TotalMilliseconds;
            if (rest > 0) Thread.Sleep(TimeSpan.FromMilliseconds(rest));
            clock.Restart();
        }
        return PlayerHost.ExitCode;
    }

    static KeyCode? Key(ConsoleKeyInfo key) => key.Key switch
    {
        ConsoleKey.Spacebar => KeyCode.Space,
        ConsoleKey.Enter => KeyCode.Return,
        ConsoleKey.M => KeyCode.M,
        ConsoleKey.F1 => KeyCode.F1,
        _ => null
    };
}
