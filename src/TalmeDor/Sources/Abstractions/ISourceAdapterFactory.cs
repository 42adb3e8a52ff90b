using ElviZo.Contracts.Sources;

namespace TalmeDor.Sources.Abstractions;

/// <summary>
/// Creates the adapter of one source type for a configured source.
/// </summary>
public interface ISourceAdapterFactory
{
    SourceAdapterBase Create(SourceDto source);
}
