// The engine stand-in keeps one scene per process, as Unity does: tests that boot the Player run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
