// Stands in for the game and its plugin loader: runs both plugins in a small world and reads the
// player's commands from standard input, one a line. See README.md for the commands.
using System;
using System.Globalization;
using UnityEngine;

namespace MELROVAN.Example;

public static class Program
{
    public static void Main()
    {
        World.Start();
        Console.WriteLine("MELROVAN host ready; commands from standard input, 'quit' to stop.");
        string line;
        // The loop ends at the end of input, where ReadLine gives null, or on 'quit'.
        while ((line = Console.ReadLine()) != null)
        {
            // The line splits into at most three words. The third keeps its inner spaces: "type
            // box 12 5" gives the command "type", the argument "box" and the rest "12 5".
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without an echo.
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            Console.WriteLine("> " + line.Trim());
            // Any exception is printed as an error line and reading goes on, so a bad command does
            // not end the run.
            try { Console.WriteLine(Run(words)); }
            catch (Exception exception) { Console.WriteLine("error: " + exception.Message); }
        }
    }

    /// <summary>
    /// Invariant culture makes parsing independent of the host's locale. Text that is not a number
    /// throws, and Main reports it.
    /// </summary>
    private static int Number(string text) => int.Parse(text, CultureInfo.InvariantCulture);

    private static string Run(string[] words)
    {
        // A missing argument or rest becomes an empty string, so commands that need a number fail
        // with a parse error.
        string argument = words.Length > 1 ? words[1] : "", rest = words.Length > 2 ? words[2] : "";
        switch (words[0])
        {
            case "frames": World.Frames(Number(argument)); return "tick " + GameMain.gameTick;
            // Enum.Parse takes the KeyCode member name with exact case; an unknown name throws.
            case "key": World.Key(Enum.Parse<KeyCode>(argument)); return "pressed " + argument;
            case "click": return World.Click(argument);
            case "type": return World.Type(argument, rest);
            case "slide": return World.Slide(argument, float.Parse(rest, CultureInfo.InvariantCulture));
            case "screen": return World.Screen();
            // Commands that change the world run one more frame before replying, so the printed
            // state follows that frame.
            case "research": World.Research(Number(argument)); World.Frame(); return "researched " + argument;
            // The reply gives the amount World.Give reports and the backpack's new total of that
            // item.
            case "give": return "backpack +" + World.Give(Number(argument), Number(rest)) + ", now " + GameMain.mainPlayer.package.GetItemCount(Number(argument));
            case "sand": World.Sand(Number(argument)); return "sand " + GameMain.mainPlayer.sandCount;
            case "build": { int entity = World.Build(Number(argument)); World.Frame(); return "entity " + entity; }
            case "station":
                // Without a rest, station only shows the station. Otherwise the rest's two numbers
                // go to PickStationItem before the station is shown.
                if (rest.Length == 0) return World.Station(Number(argument));
                string[] pick = rest.Split(' ');
                World.PickStationItem(Number(argument), Number(pick[0]), Number(pick[1]));
                World.Frame();
                return World.Station(Number(argument));
            case "destroy": World.Destroy(Number(argument)); World.Frame(); return "destroyed " + argument;
            case "language": World.SetLanguage(argument == "en"); World.Frame(); return "language " + argument;
            // Any word other than "on" unpauses.
            case "pause": GameMain.isPaused = argument == "on"; World.Frame(); return "paused " + GameMain.isPaused;
            case "save": World.Save(argument); return "saved at tick " + GameMain.gameTick;
            case "load": World.Load(argument); World.Frame(); return "loaded at tick " + GameMain.gameTick;
            case "new": World.New(); World.Frame(); return "new game";
            case "reload": World.Reload(); World.Frame(); return "reloaded";
            default: return "unknown command " + words[0];
        }
    }
}
