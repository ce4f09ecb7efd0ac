// The tests run one after another: the engine stand-in's frame loop and the scripts' singletons are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
