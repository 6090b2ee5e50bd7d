// The start: what the Unity player does before and while the game runs. It builds the content, registers the scenes,
// loads scene 0 and then reads typed input, one command a line, from a script file (the argument) or stdin.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameHost
{
    public static class Host
    {
        /// <summary>What the player has before the first scene loads: the game thread, the assets and the scenes of the build.</summary>
        public static void Boot(int? seed = null)
        {
            Engine.Attach();
            if (seed.HasValue)
            {
                UnityEngine.Random.InitState(seed.Value);
            }
            Content.Build();
            Scenes.Register();
        }

        public static int Main(string[] args)
        {
            string script = null, log = Path.Combine(Path.GetTempPath(), "game-host.log");
            int seed = Environment.TickCount;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--log" when i + 1 < args.Length: log = args[++i]; break;
                    case "--seed" when i + 1 < args.Length: seed = int.Parse(args[++i]); break;
                    case "--help":
                    case "-h":
                        Console.WriteLine("usage: dotnet run --project host -- [--seed N] [--log FILE|-] [script]\n" + Commands.Help);
                        return 0;
                    default: script = args[i]; break;
                }
            }
            if (script != null && !File.Exists(script))
            {
                Console.Error.WriteLine($"no script at {script}");
                return 1;
            }
            using TextWriter logWriter = log == "-" ? null : new StreamWriter(log) { AutoFlush = true };
            Debug.writer = logWriter ?? Console.Error;
            Console.Error.WriteLine($"(game log: {(log == "-" ? "stderr" : log)}; seed {seed})");

            Boot(seed);
            SceneManager.LoadSceneNow(Scenes.MainMenuIndex);
            Engine.Frames(2);

            var commands = new Commands(Console.Out);
            using TextReader input = script == null ? Console.In : File.OpenText(script);
            string line;
            while ((line = input.ReadLine()) != null && !commands.quit && !Application.quitRequested)
            {
                commands.Run(line);
            }
            return 0;
        }
    }
}
