using Xunit;

// One agent process and one broker per test class: the classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
