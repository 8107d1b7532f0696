using Xunit;

namespace Tests.InfoHud;

/// <summary>Tests that run the stand-in host (its screens, world and mod loader are process-wide) run in this collection, alone.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public sealed class HostCollection
{
}
