using System;

/// <summary>
/// Starts the game: scene 0 opens, then one command a line is read from standard input until quit
/// or the end of input. The prefs are kept in playerprefs.txt, or in the file the first argument
/// names.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        Host.Start(args.Length > 0 ? args[0] : "playerprefs.txt");
        Console.Write(Host.Screen());
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            Console.Write(Host.Run(line));
        Host.Quit();
    }
}
