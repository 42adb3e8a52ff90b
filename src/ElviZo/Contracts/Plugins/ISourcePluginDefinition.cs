using ElviZo.Contracts.Sources;
using TalmeDor.Sources.Abstractions;

namespace ElviZo.Contracts.Plugins;

/// <summary>
/// One source type: the service takes its adapter factory, the GUI its editor and icon.
/// </summary>
public interface ISourcePluginDefinition
{
    string SourceTypeId { get; }
    byte[] SourceImage { get; }
    ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services);
    object CreateEditorViewModel(IServiceProvider services, SourceDto? source);
    Type EditorViewType { get; }
    PluginRuleIntegration? RuleIntegration { get; }
}

/// <summary>
/// How a source type takes part in rules; no plugin has one yet.
/// </summary>
public class PluginRuleIntegration
{
}
