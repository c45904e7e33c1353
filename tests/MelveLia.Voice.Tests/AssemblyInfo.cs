// The stores share one data folder (VoicePaths.SetRootForTests) and static seams, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
