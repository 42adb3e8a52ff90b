/*
 * Provides the BACnet walker source type to both processes. The service asks it for an adapter
 * factory, and the GUI asks it for an editor view model and view type. The icon is read from an
 * embedded resource through a helper on BacnetAgentPluginDefinition.
 */
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Plugin.BacnetAgent;
using Norrelio.ViewModels;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Bacnet;

namespace Norrelio.Plugin.BacnetWalker
{
    public class BacnetWalkerPluginDefinition : ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.bacnetwalker";

        public byte[] SourceImage => BacnetAgentPluginDefinition.GetEmbeddedIconBytes("Norrelio.Plugin.BacnetWalker.icon.png");

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
        {
            // Falls back to the discarding logger when the provider has no IAviLogger, so the
            // factory always receives one.
            var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
            return new BacnetWalkerAdapterFactory(logger);
        }

        public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
        {
            // Null when the provider has no IIpcClient; the value is passed on unchanged.
            var ipcClient = (Norrelio.Services.Ipc.IIpcClient?)services.GetService(typeof(Norrelio.Services.Ipc.IIpcClient));
            return new BacnetWalkerSourceEditorViewModel(ipcClient, source ?? new SourceDto { SourceType = SourceTypeId });
        }

        public Type EditorViewType => typeof(Norrelio.Views.Editors.BacnetWalkerSourceEditorView);

        public PluginRuleIntegration? RuleIntegration => null;
    }
}
