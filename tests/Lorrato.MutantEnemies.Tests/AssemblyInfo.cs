using Xunit;

// The engine stand-in keeps its live objects and frame loop in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
