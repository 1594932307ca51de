using Xunit;

// The engine stand-in and the plug-in keep static state, as the game does: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
