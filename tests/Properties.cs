using Xunit;

// The tests share the scratch folders, the X display and the machine registry, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
