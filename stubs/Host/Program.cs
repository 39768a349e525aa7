// The start (stand-in for BepInEx's preloader and the game's executable): loads the plug-ins, builds the world,
// steps frames and hands each line of standard input to the game console until the input ends.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        HostWorld.Start(args.Length > 0 ? args[0] : null);
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out string line, 20)) HostWorld.RunConsoleLine(line);
            HostWorld.Step();
        }
        HostWorld.Step();
        HostWorld.Shutdown();
        return 0;
    }
}
