// The game stand-in's frame loop, scenes and the performance-table cache are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
