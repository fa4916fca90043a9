namespace WELVORO.Windows.Tests;

/// <summary>Tests that touch AppPaths share the State folder beside the test binaries, so they run one at a time.</summary>
[CollectionDefinition("State", DisableParallelization = true)]
public sealed class StateCollection;
