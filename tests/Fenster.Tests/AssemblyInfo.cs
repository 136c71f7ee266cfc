using Xunit;

// Tests point HOME at their own folder, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
