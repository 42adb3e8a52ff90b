/*
 * Two factories, each building a new adapter on every Create call from the source definition and
 * the logger captured at construction.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Bacnet;

public class BacnetAgentAdapterFactory(IAviLogger logger) : ISourceAdapterFactory
{
    public SourceAdapterBase Create(SourceDto source) => new BacnetAgentAdapter(source, logger);
}

public class BacnetWalkerAdapterFactory(IAviLogger logger) : ISourceAdapterFactory
{
    public SourceAdapterBase Create(SourceDto source) => new BacnetWalkerAdapter(source, logger);
}
