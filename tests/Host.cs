using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DyeYourGear.Example;
using UnityEngine;
using Xunit;

// The engine, the game and Harmony's patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DyeYourGear.Tests;

/// <summary>The example's world, started as the start starts it, with what it prints captured.</summary>
public sealed class Host : IDisposable
{
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;
    public World World { get; }
    public Player Player => World.Player;

    public Host(bool workbench = true)
    {
        Console.SetOut(output);
        World = new World(workbench);
        World.Start();
    }

    /// <summary>Runs command lines as the start reads them, returning what they printed.</summary>
    public string Run(params string[] lines)
    {
        int from = output.GetStringBuilder().Length;
        foreach (string line in lines) World.Run(line);
        return output.ToString().Substring(from);
    }

    public string Output => output.ToString();
    public ItemDrop.ItemData Item(string name) => World.Find(name) ?? throw new InvalidOperationException("no " + name);
    public static bool Drawn(string text) => GUI.drawn.Any(d => d.text == text);
    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    public void Dispose()
    {
        World.Stop();
        Console.SetOut(console);
    }
}
