using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the game through the host, as `dotnet run --project example` does, with the prefs the test
/// gives and a fixed random seed. What the stand-ins print is kept in Output.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected const string NoAds = "com.jalleno.mtbarcade.iap.noads";
    protected readonly string prefs = Path.GetTempFileName();
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    protected HostTest()
    {
        Console.SetOut(output);
        UnityEngine.Random.InitState(1);
    }

    protected string Output => output.ToString();

    // Starts the program with these key=value lines in its prefs file.
    protected string Start(params string[] prefLines)
    {
        File.WriteAllLines(prefs, prefLines);
        Host.Start(prefs);
        return Host.Screen();
    }

    protected static string Run(string command) => Host.Run(command);

    // The field's row, or "next" for the prediction row, as the screen shows it.
    protected static string Row(string screen, object row)
    {
        var prefix = row is int ? "row " + row + " " : "next  ";
        return screen.Split('\n').Single(line => line.StartsWith(prefix)).Substring(prefix.Length, Field.N_COLS);
    }

    public void Dispose()
    {
        Host.Quit();
        Console.SetOut(console);
        File.Delete(prefs);
    }
}
