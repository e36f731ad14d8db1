namespace BusinessAutomationPro.Updater.Tests;

/// <summary>
/// Named mutexes are machine-wide: every test that takes the bootstrap or apply lease runs in this
/// collection, one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UpdateLeaseCollection
{
    public const string Name = "UpdateLeases";
}
