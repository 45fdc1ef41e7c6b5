using Xunit;

// One collection at a time: the web tests (one in-process host) and the service-host test (the built program as a
// child process) use the same port, 15000.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
