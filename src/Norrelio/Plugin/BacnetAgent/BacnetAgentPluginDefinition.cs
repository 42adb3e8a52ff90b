/*
 * Exposes a plugin source type to the host: a fixed type id, an icon read from an embedded PNG, an
 * adapter factory, and an editor view model and view. Services are looked up from the host's
 * provider on each call.
 */
using System;
using System.Reflection;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Bacnet;
using Norrelio.ViewModels;

namespace Norrelio.Plugin.BacnetAgent
{
    public class BacnetAgentPluginDefinition : ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.bacnetagent";

        /// <summary>
        /// Each read reloads the resource; a missing resource yields an empty array, not null.
        /// </summary>
        public byte[] SourceImage => GetEmbeddedIconBytes();

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
        {
            // Falls back to NullAviLogger.Instance when no logger is registered, so the factory
            // always gets a logger.
            var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
            return new BacnetAgentAdapterFactory(logger);
        }

        public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
        {
            var ipcClient = (Norrelio.Services.Ipc.IIpcClient?)services.GetService(typeof(Norrelio.Services.Ipc.IIpcClient));
            // Without an existing source, the editor starts from a new SourceDto already tagged
            // with this plugin's type id.
            return new BacnetSourceEditorViewModel(ipcClient!, source ?? new SourceDto { SourceType = SourceTypeId });
        }

        public Type EditorViewType => typeof(Norrelio.Views.Editors.BacnetSourceEditorView);

        public PluginRuleIntegration? RuleIntegration => null;  // No rule integration

        internal static byte[] GetEmbeddedIconBytes(string resourceName = "Norrelio.Plugin.BacnetAgent.icon.png")
        {
            // Load PNG as byte array from embedded resources
            using var stream = typeof(BacnetAgentPluginDefinition).Assembly.GetManifestResourceStream(
                resourceName);

            if (stream == null)
                return Array.Empty<byte>();

            // The buffer is sized to the whole resource, so the single Read below asks for all of
            // it.
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
