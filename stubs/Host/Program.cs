// Host program entry: starts the world and runs typed lines (or a script on stdin) until "quit".
using System;

public static class Program
{
    /// <summary>The optional argument is the loader's folder to use, so a prepared config/RenbeNor can be given.</summary>
    public static void Main(string[] args)
    {
        World.Start(args.Length > 0 ? args[0] : null);
        for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
        {
            World.Run(line.Trim());
            World.Frames(0.02f);
        }
    }
}
