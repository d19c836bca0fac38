using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The start: registers the scenes, then runs the stand-in's frame loop on typed commands from
/// standard input or from a file. `--wav FILE` writes the run's audio mix.
/// </summary>
public static class Start
{
    public static int Main(string[] args)
    {
        string inputFile = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--wav" && i + 1 < args.Length) AudioRuntime.WavPath = args[++i];
            else inputFile = args[i];
        }

        Scenes.Register();
        using TextReader input = inputFile != null ? new StreamReader(inputFile) : Console.In;
        return Player.Run(input, Console.Out);
    }
}
