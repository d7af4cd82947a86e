// The jobs under test share the user's data root (Settings' paths, Job/Policy.xml) and Mono's registry: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
