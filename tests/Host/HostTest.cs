using System;
using System.IO;
using MELROVAN.Example;
using UnityEngine;
using Xunit;

namespace MELROVAN.Tests.Host;

/// <summary>
/// Each test starts a new game with a freshly loaded trading plugin in the host's world.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Output = new();

    protected HostTest()
    {
        World.Start();
        World.Reload();
        World.New();
        World.Frame();
        Console.SetOut(Output);
    }

    public void Dispose() { Console.SetOut(_console); }

    protected static string Screen => World.Screen();

    /// <summary>
    /// Researched access, the window opened on F8 and its introduction dismissed.
    /// </summary>
    protected static void OpenWindow()
    {
        World.Research(1951);
        World.Key(KeyCode.F8);
        World.Click("introduction-start");
    }

    /// <summary>
    /// Copper enabled and selected, with that many ore deposited from the backpack.
    /// </summary>
    protected static void FundCopper(int amount)
    {
        OpenWindow();
        World.Click("resource-choice-1");
        World.Click("resource-picker-back");
        World.Give(1002, amount);
        World.Type("quantity-input#1", amount.ToString());
        World.Click("deposit");
    }
}
