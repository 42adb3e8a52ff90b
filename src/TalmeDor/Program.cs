/*
 * Entry point of the TalmeDor service. It loads the plugin assemblies named after the sources file
 * and keeps one adapter factory per SourceTypeId. It then starts the enabled sources and serves
 * the IPC pipe until Ctrl+C, after which all adapters are stopped.
 */
using System.Reflection;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Plugins;
using ElviZo.Logging;
using Microsoft.Extensions.DependencyInjection;
using TalmeDor;
using TalmeDor.Sources.Abstractions;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: TalmeDor <sources.json> <plugin assembly>...");
    return 1;
}

var log = new ConsoleAviLogger("TalmeDor");
var services = new ServiceCollection().AddSingleton<IAviLogger>(log).BuildServiceProvider();

var factories = new Dictionary<string, ISourceAdapterFactory>();
foreach (var path in args.Skip(1))
{
    var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
    Type?[] types;
    try
    {
        types = assembly.GetTypes();
    }
    catch (ReflectionTypeLoadException ex)
    {
        // The GUI's WPF types load only in the Windows desktop runtime; the rest still serve.
        types = ex.Types;
    }
    // Types that failed to load are null in ex.Types, and the pattern test drops them along with
    // abstract ones. A plugin needs a public parameterless constructor, and a later plugin with
    // the same SourceTypeId replaces an earlier one.
    foreach (var type in types.Where(t => t is { IsAbstract: false } && typeof(ISourcePluginDefinition).IsAssignableFrom(t)))
    {
        var plugin = (ISourcePluginDefinition)Activator.CreateInstance(type!)!;
        factories[plugin.SourceTypeId] = plugin.CreateAdapterFactory(services);
        log.Info($"Plugin '{plugin.SourceTypeId}' loaded from {path}.");
    }
}

var service = new SourceService(args[0], factories, log);
await service.StartAllAsync();

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (s, e) =>
{
    // Cancelling the event keeps the process alive, so the serve loop ends normally and
    // StopAllAsync still runs.
    e.Cancel = true;
    stop.Cancel();
};
await service.ServeAsync(IpcPipe.Name, stop.Token);
await service.StopAllAsync();
log.Info("Stopped.");
return 0;
