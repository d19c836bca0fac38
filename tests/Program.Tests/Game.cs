using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game as play/ does, on a fresh stand-in with its data in a temporary folder, and
/// drives it with the same typed commands.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly string DataPath;

    public Game(string dataPath = null)
    {
        DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "enginesim-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("STANDIN_DATA", DataPath);
        Player.ResetAll();
        // A new process: the game's static state (settings, units, scenario session) starts anew.
        foreach (Type type in typeof(GameSettings).Assembly.GetTypes())
        {
            if (type.ContainsGenericParameters) continue;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsLiteral && !field.IsInitOnly)
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            type.TypeInitializer?.Invoke(null, null);
        }
        Scenes.Register();
        Player.Start();
    }

    /// <summary>Runs each command line and returns what they printed.</summary>
    public string Do(params string[] lines)
    {
        var output = new StringWriter();
        foreach (string line in lines) Player.Execute(line, output);
        return output.ToString();
    }

    /// <summary>Starts the game again on the same data folder, as a second run of the program.</summary>
    public Game Restart() => new Game(DataPath);

    public void Dispose() => Player.ResetAll();
}
