// Stand-in for the game's program: starts the stand-in game with the mod folder, runs the frame
// loop at about 30 frames a second, and turns lines on standard input into what a player does.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    private const string Usage =
        "options: --world SIZE --seed N --save DIR --user DIR --mods DIR --static-map --server PORT | --client PORT --name NAME\n" +
        "words: key NAME | use primary|secondary | map | scroll DELTA [shift] | pad ZOOM | click X Y | drag X1 Y1 X2 Y2 | type TEXT |\n" +
        "       move DX DZ | turn DEGREES | waypoint X Z | die | wait SECONDS | screen | quit | any console line";

    private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    private static GameManager _game;
    private static float _waitUntil;
    private static bool _quit;

    public static int Main(string[] _args)
    {
        string repo = FindRepo();
        var o = new GameOptions
        {
            SaveDir = Path.Combine(repo, "build", "run", "save"),
            UserDir = Path.Combine(repo, "build", "run", "user"),
            ModsDir = Path.Combine(repo, "build", "Mods"),
        };
        for (int i = 0; i < _args.Length; i++)
        {
            string next = i + 1 < _args.Length ? _args[i + 1] : null;
            switch (_args[i])
            {
                case "--world": o.WorldSize = int.Parse(next); i++; break;
                case "--seed": o.Seed = int.Parse(next); i++; break;
                case "--save": o.SaveDir = Path.GetFullPath(next); i++; break;
                case "--user": o.UserDir = Path.GetFullPath(next); i++; break;
                case "--mods": o.ModsDir = Path.GetFullPath(next); i++; break;
                case "--server": o.Mode = GameMode.Server; o.Port = int.Parse(next); i++; break;
                case "--client": o.Mode = GameMode.Client; o.Port = int.Parse(next); i++; break;
                case "--name": o.PlayerName = next; i++; break;
                case "--static-map": o.StaticMap = true; break;
                default: Console.WriteLine(Usage); return 2;
            }
        }

        Log.LogLine += l => Console.WriteLine(l);
        SdtdConsole.Instance.Printed += l => Console.WriteLine(l);
        GameManager.TooltipShown += t => Console.WriteLine("Tooltip: " + t);
        _game = GameManager.StartGame(o);

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                Lines.Enqueue(line);
            Lines.Enqueue("quit");
        }) { IsBackground = true }.Start();

        const float frame = 1f / 30f;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long frames = 0;
        while (!_quit)
        {
            while (Time.unscaledTime >= _waitUntil && !_quit && Lines.TryDequeue(out string line))
                Do(line.Trim());
            if (_quit)
                break;
            Engine.RunFrame(frame);
            frames++;
            int ahead = (int)(frames * frame * 1000 - clock.ElapsedMilliseconds);
            if (ahead > 0)
                Thread.Sleep(ahead);
        }
        _game.Quit();
        return 0;
    }

    private static string FindRepo()
    {
        for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
            if (Directory.Exists(Path.Combine(d, "stubs")) && File.Exists(Path.Combine(d, "ModInfo.xml")))
                return d;
        return Directory.GetCurrentDirectory();
    }

    private static void Do(string _line)
    {
        string[] w = _line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0)
            return;
        EntityPlayerLocal player = _game.Player;
        try
        {
            switch (w[0])
            {
                case "quit": _quit = true; break;
                case "wait": _waitUntil = Time.unscaledTime + F(w[1]); break;
                case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), '\0'); break;
                case "map": Key(KeyCode.M, 'm'); break;
                case "use":
                    if (!_game.UseHeldItem(w.Length > 1 && w[1] == "secondary" ? 1 : 0))
                        Console.WriteLine("(nothing happens)");
                    break;
                case "scroll":
                    Input.HoldKey(KeyCode.LeftShift, w.Length > 2 && w[2] == "shift");
                    _game.ScrollMap(F(w[1]));
                    Input.HoldKey(KeyCode.LeftShift, false);
                    break;
                case "pad": if (_game.MapArea != null) _game.MapArea.gamepadZoom = F(w[1]); break;
                case "click":
                    Mouse(EventType.MouseDown, F(w[1]), F(w[2]));
                    Mouse(EventType.MouseUp, F(w[1]), F(w[2]));
                    break;
                case "drag":
                    Mouse(EventType.MouseDown, F(w[1]), F(w[2]));
                    Mouse(EventType.MouseDrag, F(w[3]), F(w[4]));
                    Mouse(EventType.MouseUp, F(w[3]), F(w[4]));
                    break;
                case "type":
                    foreach (char c in _line.Substring(5))
                        Key(KeyCode.None, c);
                    break;
                case "move":
                    if (player == null || !player.Move(F(w[1]), F(w[2])))
                        Console.WriteLine("(the player can't move)");
                    break;
                case "turn":
                    if (player == null || !player.Turn(F(w[1])))
                        Console.WriteLine("(the player can't turn)");
                    break;
                case "waypoint": _game.AddMapMarker(EnumMapObjectType.Waypoint, new Vector3(F(w[1]), 0f, F(w[2])), "ui_game_symbol_waypoint"); break;
                case "die": if (player != null) player.Health = 0f; break;
                case "screen":
                    Console.WriteLine(GuiSystem.DescribeLastFrame() + _game.DescribeHud());
                    XUiC_MapArea m = _game.MapArea;
                    if (m != null && _game.UI.windowManager.IsWindowOpen("map"))
                        Console.WriteLine(FormattableString.Invariant($"Map       zoom {m.zoomScale:0.00}  texture {m.xuiTexture.Texture?.name}  centre {m.mapMiddlePosPixel.x:0},{m.mapMiddlePosPixel.y:0}  scale {m.mapScale:0.000}  pos {m.mapPos.x:0.000},{m.mapPos.y:0.000}"));
                    break;
                default: _game.ExecuteConsole(_line); break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
        {
            Console.WriteLine(Usage);
        }
    }

    private static float F(string _s) => float.Parse(_s, CultureInfo.InvariantCulture);

    private static void Key(KeyCode _key, char _c) => Engine.QueueEvent(new Event { type = EventType.KeyDown, keyCode = _key, character = _c });

    private static void Mouse(EventType _type, float _x, float _y) =>
        Engine.QueueEvent(new Event { type = _type, button = 0, mousePosition = new Vector2(_x, _y) });
}
