// The host's part, and no more: loads the plug-in as BepInEx does, starts the world of the Valheim
// stand-in, runs its frame loop, and turns the lines typed on stdin into console commands, keys,
// clicks and typing.
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Returns 0 both on quit and when stdin ends; with --client the world is started without a
    /// server, as StartWorld gets false.
    /// </summary>
    private static int Main(string[] args)
    {
        bool client = Array.IndexOf(args, "--client") >= 0;
        // A dedicated server is started with -nographics: it has no graphics device.
        if (Array.IndexOf(args, "-nographics") >= 0) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        Chainloader.LoadPlugins(typeof(BRATAVIK.Huskarl.HuskarlPlugin).Assembly);
        GameHost.StartWorld(!client);
        GameHost.Wait(0.1f);
        Console.WriteLine(client ? "Started as a client (no server). Type commands; 'quit' ends." : "Started as the host of a world. Type commands; 'quit' ends.");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            // The first space-separated word picks the action and the rest is trimmed, so "key
            // F5" gives the word "key" and the rest "F5".
            string word = line.Split(' ')[0];
            string rest = line.Substring(word.Length).Trim();
            try
            {
                switch (word)
                {
                    case "quit": return 0;
                    // Key names match regardless of case, so "key escape" gives KeyCode.Escape; an
                    // unknown name throws and is reported below.
                    case "key": GameHost.Key((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
                    case "click": Click(rest); break;
                    case "type": GameHost.Type(rest); break;
                    case "use": GameHost.Use(); break;
                    case "turn": GameHost.Turn(Number(rest)); break;
                    case "screen": Console.Write(GameHost.ScreenText()); break;
                    case "wait": GameHost.Wait(Number(rest)); break;
                    case "peer": GameHost.Peer(); break;
                    case "leave": GameHost.Leave(); break;
                    // Only a rest of exactly "client" calls JoinClient; anything else, even an
                    // empty rest, calls Join.
                    case "join": if (rest == "client") GameHost.JoinClient(); else GameHost.Join(); break;
                    // Any other word sends the whole line, first word included, to the game's
                    // console.
                    default: Console.Write(GameHost.Command(line)); break;
                }
            }
            catch (Exception e)
            {
                // A bad number, a bad key name or a failing command is reported, and the loop goes
                // on to the next line.
                Console.WriteLine("host: " + e.Message);
            }
        }
        return 0;
    }

    /// <summary>
    /// Exactly two numbers click at that point; any other text, such as "100" alone or "Spin", is
    /// looked for among the words on the screen.
    /// </summary>
    private static void Click(string rest)
    {
        string[] parts = rest.Split(' ');
        if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        {
            GameHost.Click(x, y);
        }
        else if (!GameHost.Click(rest))
        {
            Console.WriteLine("host: nothing on the screen says \"" + rest + "\"");
        }
    }

    /// <summary>
    /// Invariant culture reads "0.5" the same on any machine; text that is not a number throws, and
    /// Main reports it.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
