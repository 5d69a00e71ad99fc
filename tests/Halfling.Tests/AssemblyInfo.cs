using Xunit;

// The window, device and audio stand-ins share process-wide state: run the test classes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
