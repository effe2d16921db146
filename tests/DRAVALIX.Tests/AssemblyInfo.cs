// The stand-ins read their input from process-wide environment variables.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
