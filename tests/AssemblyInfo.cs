using Xunit;

// The tests share one database through the SQL Server stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
