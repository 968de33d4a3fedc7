/*
 * Plays a text script of game events against the plug-in, doing the loader's and the game's part
 * of the work. Main loads the plug-in's attributed type, creates the mod manager and the client's
 * scoreboard, and runs one frame so the plug-in can register its listener. It then reads the
 * script line by line. Run either handles a built-in command that advances the clock or edits the
 * shared scoreboard, or calls the named interface method on every registered listener with
 * converted arguments. A bad line is reported with its number, and the script carries on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HoldfastGame;
using HoldfastSharedMethods;
using UnityEngine;

namespace HoldfastCensus.Example
{
    /// <summary>
    /// Does what the loader and the game do, and no more: loads the plug-in, makes the game's
    /// client, and plays a script of game events to every registered listener. The tracking and
    /// the reports are the plug-in's own work.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// This is the same instance the client reference exposes, so rows made through Row are the
        /// ones the plug-in sees.
        /// </summary>
        private static readonly ClientRoundPlayerManager _players = new ClientRoundPlayerManager();
        private static ClientModLoaderManager _manager;

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- SCRIPT [OUTDIR]");
                return 1;
            }

            // The loader's part: find the plug-in's [BepInPlugin] type and add it to a GameObject.
            Paths.PluginPath = args.Length > 1 ? args[1] : "out";
            // Single throws unless exactly one type carries BepInPlugin.
            var pluginType = Assembly.Load("HoldfastCensus").GetTypes()
                .Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(pluginType);

            // The game's part: a client in a server; one frame lets the plug-in register.
            _manager = new GameObject("ClientModLoaderManager").AddComponent<ClientModLoaderManager>();
            ClientComponentReferenceManager.ClientInstance =
                new ClientComponentReferenceManager { clientRoundPlayerManager = _players };
            // The plug-in's Update runs in this frame and adds its listener; events sent before it
            // would reach no listener.
            Time.RunFrame(0.1f);

            var lines = File.ReadAllLines(args[0]);
            // n counts from 1 so that messages give the script's own line number.
            for (int n = 1; n <= lines.Length; n++)
            {
                var line = lines[n - 1].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A double-quoted word may hold spaces, and "" is an empty one.
                var words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
                try
                {
                    Run(words);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    Console.WriteLine($"{args[0]} line {n}: {e.Message}");
                }
            }
            return 0;
        }

        private static void Run(string[] words)
        {
            // words[0] always exists, since blank lines never reach here.
            switch (words[0])
            {
                case "wait":
                    Expect(words, 1);
                    float seconds = float.Parse(words[1], CultureInfo.InvariantCulture);
                    // Time moves in whole 0.1 s frames: wait 0.25 gives 2.5, which Math.Round
                    // takes to 2 frames.
                    for (int i = 0; i < (int)Math.Round(seconds * 10); i++) Time.RunFrame(0.1f);
                    return;
                case "local":
                    Expect(words, 1);
                    _players.LocalPlayer = Row(int.Parse(words[1]));
                    return;
                case "score":
                    // The words are the player id, kills, deaths, score and killstreak.
                    Expect(words, 5);
                    var row = Row(int.Parse(words[1]));
                    row.Kills = int.Parse(words[2]);
                    row.Deaths = int.Parse(words[3]);
                    row.Score = int.Parse(words[4]);
                    row.Killstreak = int.Parse(words[5]);
                    return;
            }

            // Matches the interface method by exact, case-sensitive name.
            var method = typeof(IHoldfastSharedMethods).GetMethod(words[0])
                ?? throw new FormatException($"unknown method '{words[0]}'");
            var parameters = method.GetParameters();
            Expect(words, parameters.Length);
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                try
                {
                    // A conversion failure of any kind becomes a FormatException so that Main
                    // reports it with the line.
                    values[i] = Convert(words[i + 1], parameters[i].ParameterType);
                }
                catch (Exception)
                {
                    throw new FormatException($"'{words[i + 1]}' is not a {parameters[i].ParameterType.Name} for {parameters[i].Name}");
                }
            }
            // As the game does: every registered listener gets the event.
            foreach (var listener in _manager.holdfastSharedMethodInstances.ToArray())
                method.Invoke(listener, values);
        }

        private static void Expect(string[] words, int arguments)
        {
            // arguments counts only the words after the command name.
            if (words.Length - 1 != arguments)
                throw new FormatException($"{words[0]} takes {arguments} argument(s), not {words.Length - 1}");
        }

        private static object Convert(string word, Type type)
        {
            if (type == typeof(GameObject))
            {
                // A - passes null; any other word makes a new GameObject that also joins the live
                // scene.
                if (word == "-") return null;
                var go = new GameObject(word);
                // The local player's own spawn carries a PlayerOwner.
                if (word == "owned") go.AddComponent<PlayerOwner>();
                return go;
            }
            if (type.IsArray)
            {
                if (word == "-") return null;
                // Each comma-separated item is converted by recursion, so 1,2 for an int[] gives
                // {1, 2}.
                var items = word.Split(',');
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Convert(items[i], type.GetElementType()), i);
                return array;
            }
            if (type.IsEnum) return Enum.Parse(type, word);
            // The invariant culture makes 0.5 parse the same on every machine.
            return System.Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
        }

        // The live scoreboard's row for a player, made on first use.
        private static RoundPlayer Row(int playerId)
        {
            // If no row has this NetworkPlayerID, a zeroed row is added to RoundPlayers.
            var row = _players.RoundPlayers.Find(p => p.NetworkPlayerID == playerId);
            if (row == null)
            {
                row = new RoundPlayer { NetworkPlayerID = playerId };
                _players.RoundPlayers.Add(row);
            }
            return row;
        }
    }
}
