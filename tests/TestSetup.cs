// The tests share one registry and one home folder (test.runsettings), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
