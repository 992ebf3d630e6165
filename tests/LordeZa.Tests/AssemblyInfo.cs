using Xunit;

// The engine stand-in is one process-wide world (objects, time, input, PlayerPrefs): tests that drive it
// must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
