using System;
using System.Linq;
using ScheduleScanExample;

// The example host: loads the machine file, starts the plug-in on the stand-in agent, then runs
// each command given on the command line and prints what it changed.
string machineFile = args.FirstOrDefault(x => x.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) ?? System.IO.Path.Combine(AppContext.BaseDirectory, "machine.json");
var host = new Host(Machine.Load(machineFile));
var before = host.Describe();

if (!host.Start())
{
    Console.WriteLine("The plug-in did not reach Initialized.");
    return 1;
}
var info = host.Plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginVersion} ({info.PluginGuid}): {info.PluginDescription}, {info.PluginState}, service {host.Plugin.GetServiceTypeAsync().Result}");
host.Settle(TimeSpan.FromSeconds(60));
before = PrintChanges("start", before);

foreach (string command in args.Where(x => !x.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
{
    host.Run(command);
    host.Settle(TimeSpan.FromSeconds(60));
    before = PrintChanges(command, before);
}
return 0;

System.Collections.Generic.List<string> PrintChanges(string step, System.Collections.Generic.List<string> previous)
{
    var now = host.Describe();
    Console.WriteLine($"== {step}");
    foreach (var line in previous.Except(now))
    {
        Console.WriteLine($"- {line}");
    }
    foreach (var line in now.Except(previous))
    {
        Console.WriteLine($"+ {line}");
    }
    return now;
}
