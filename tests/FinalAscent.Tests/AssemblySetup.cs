using Xunit;

// Harmony patches and the mod's statics are process-wide: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
