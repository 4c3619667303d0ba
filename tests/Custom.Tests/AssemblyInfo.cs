// The engine stand-in, the coroutine lists and the JSON settings are static, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
