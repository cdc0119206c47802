/*
 * Runs one update pass from the command line. The first argument is the base update address, and
 * the optional second is the client folder name. It checks the folder, updates it only when the
 * check returns true, then checks again so the last status message shows the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RemedyGate.Models;
using RemedyGate.Services;

// Checks a client folder against an update source, updates it when needed, then checks again.
if (args.Length < 1)
{
    Console.WriteLine("Usage: RemedyGate.Example <base update address> [client folder name]");
    // Exit code 1 means the base address is missing; a finished run returns 0.
    return 1;
}

var server = new ServerInfo { Name = "Sample", FolderName = args.Length > 1 ? args[1] : "SampleClient" };
var core = new ServerCore { Name = "Sample", BaseUpdateUrl = args[0] };
var client = new CustomClientOption { Name = "Original", IsOriginal = true };
var packages = new List<CustomFilePackage>();
var service = new UpdateService();

Console.WriteLine($"Client folder: {Path.Combine(AppContext.BaseDirectory, server.GetFullFolderName())}");
if (await service.CheckForUpdates(server, core, client, packages, Console.WriteLine))
{
    await service.PerformUpdate(server, core, client, packages, new ConsoleProgress());
}
await service.CheckForUpdates(server, core, client, packages, Console.WriteLine);
return 0;

class ConsoleProgress : IProgress<double>
{
    /// <summary>
    /// F0 rounds to a whole percentage, so 42.6 prints as "Update: 43%".
    /// </summary>
    public void Report(double value) => Console.WriteLine($"Update: {value:F0}%");
}
