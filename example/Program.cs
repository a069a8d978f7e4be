// The example plays the host: it starts each machine in a load context of its own (so each has its own statics),
// then hands it one host action a line from standard input. With --client a dedicated server and a client run side by
// side, and the input drives the client.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

Action<string> act;
if (Array.IndexOf(args, "--client") < 0) act = Boot("host", Option("--config"), 1);
else
{
    // The client loads first: Harmony's AccessTools.TypeByName takes the first Dual Wield loaded in the process.
    act = Boot("client", Option("--config"), 2);
    var server = Boot("server", Option("--server-config"), 1);
    server("peer 2");
    act("peer 1");
}
while (Console.ReadLine() is { } line)
{
    Console.WriteLine($"> {line}");
    act(line);
}

string? Option(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}

static Action<string> Boot(string role, string? config, long id)
{
    var host = new Machine().LoadFromAssemblyPath(typeof(Machine).Assembly.Location).GetType("Host")!;
    return (Action<string>)host.GetMethod("Boot")!.Invoke(null, new object?[] { role, config, id })!;
}

/// <summary>One machine's copy of the example, the stand-ins and the plugin; 0Harmony and the framework are shared.</summary>
sealed class Machine : AssemblyLoadContext
{
    protected override Assembly? Load(AssemblyName name) => name.Name is "example" or "Stubs" or "DrasaTro"
        ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
        : null;
}
