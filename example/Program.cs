using System;
using System.Threading;
using Vintagestory.Host;

// Starts the stand-in host, loads the built mod from this program's folder as the game loads a
// mod folder, has one player join and ticks the game, printing the mod's log, until Enter is
// pressed or the number of seconds given as the first argument has passed.
float seconds = args.Length > 0 && float.TryParse(args[0], out var s) ? s : float.PositiveInfinity;

using var host = new GameHost { EchoLog = true };
host.LoadMod(AppContext.BaseDirectory);
host.Start();
host.Join("Admin", admin: true);
Console.WriteLine($"Mod loaded, Admin joined. Ticking {(float.IsInfinity(seconds) ? "until Enter" : seconds + "s")}...");

const float dt = 0.05f;
for (float t = 0; t < seconds; t += dt)
{
    if (!Console.IsInputRedirected && Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Enter) break;
    host.Tick(dt);
    Thread.Sleep((int)(dt * 1000));
}
Console.WriteLine("Stopped.");
