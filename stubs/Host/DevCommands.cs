// The host program's commands for playing at the keyboard and screen: keys, typing, clicks, the
// screen's drawing and where the player looks.
using Il2CppGame.Gameplay;
using Il2CppGame.Menu;
using UnityEngine;

namespace Host;

internal static class DevCommands
{
    public static bool Run(string cmd, string rest)
    {
        switch (cmd)
        {
            case "key":
                // "key LeftShift+UpArrow" holds the first while pressing the second, for one frame.
                var keys = rest.Split('+').Select(Enum.Parse<KeyCode>).ToList();
                Input.SetFrame(keys.TakeLast(1), keys.SkipLast(1), "");
                Program.Frame();
                return true;
            case "type":
                Input.SetFrame(Array.Empty<KeyCode>(), Array.Empty<KeyCode>(), rest.Replace("\\n", "\n").Replace("\\b", "\b"));
                Program.Frame();
                return true;
            case "click":
                GUI.PendingClick = rest;
                Program.Frame();
                return true;
            case "gui":
                // The game's own screen: the round timer, and the pause menu when it is open.
                if (GameMode_Round.Instance is { m_gameStarted: true } round) Console.WriteLine($"hud round time {round.RoundTime:0.00} s");
                if (NetworkMenu.Instance is { IsOpened: true } menu) Console.WriteLine("menu pause" + (menu.m_canvas.enabled ? "" : " (canvas hidden)"));
                foreach (var c in GUI.LastFrame) Console.WriteLine($"{c.Kind} {c.Text}");
                return true;
            case "aim":
                var v = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                var cam = Camera.main.transform;
                cam.position = new Vector3(v[0], v[1], v[2]);
                cam.rotation = Quaternion.LookRotation(new Vector3(v[3], v[4], v[5]), Vector3.up);
                Console.WriteLine($"looking from {cam.position:F2} along {cam.forward:F2}");
                return true;
        }
        return false;
    }
}
