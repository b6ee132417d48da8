// Host program entry: starts the world and runs typed lines (or a script on stdin) until "quit".
using System;

public static class Program
{
    public static void Main()
    {
        World.Start();
        for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
        {
            World.Run(line.Trim());
            World.Frames(0.05f);
        }
    }
}
