using System.Windows;
using ElviZo.Contracts.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Norrelio.Plugin.BacnetAgent;
using Norrelio.Plugin.BacnetWalker;
using Norrelio.Services.Ipc;

namespace Norrelio;

/// <summary>
/// Creates the IPC client, the services holding it and the plugins, and shows the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = new ServiceCollection()
            .AddSingleton<IIpcClient>(new IpcClient())
            .BuildServiceProvider();
        ISourcePluginDefinition[] plugins = [new BacnetAgentPluginDefinition(), new BacnetWalkerPluginDefinition()];
        MainWindow = new MainWindow(services, plugins);
        MainWindow.Show();
    }
}
