// Stand-in for the Crestron host program (no control system here): only the host's part. It
// creates the driver with the built DriverData folder, configures and starts it, prints every
// property change as "entity property = value" and runs typed lines
// "entity command [value | key=value ...]" until end of input or "quit".
// Arguments: IP port language.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.Savage.CrestronDriver;

var resources = new DriverImplementationResources
{
    Logger = message => Console.WriteLine("[log] " + message),
    InitLogger = message => Console.WriteLine("[init] " + message),
    Mac = "00:10:7f:00:00:01",
    InstanceId = "1",
    SystemType = "CrestronHost stand-in",
    SystemVersion = "1.0",
    ProjectName = "Savage",
};

var platform = new SavagePlatformDriver(resources, Path.Combine(AppContext.BaseDirectory, "DriverData"));
var entities = platform.Zones.Prepend(platform).ToDictionary(e => e.ControllerId);
foreach (var entity in entities.Values)
{
    string id = entity.ControllerId;
    entity.PropertyChanged += (property, value) => Console.WriteLine($"{id} {property} = {value}");
}

platform.Configure(args.ElementAtOrDefault(0), args.Length > 1 ? int.Parse(args[1]) : 5030, args.ElementAtOrDefault(2));
platform.Start();

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length < 2 || !entities.TryGetValue(words[0], out var target))
    {
        Console.WriteLine("usage: entity command [value | key=value ...]; entities: " + string.Join(", ", entities.Keys));
        continue;
    }

    var rest = words.Skip(2).ToArray();
    var parameters = rest.Length > 0 && rest.All(w => w.Contains('='))
        ? rest.Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => (object)p[1])
        : rest.Length > 0 ? new Dictionary<string, object> { { "value", string.Join(" ", rest) } } : new Dictionary<string, object>();
    try
    {
        target.InvokeCommand(words[1], parameters);
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}

platform.Dispose();
