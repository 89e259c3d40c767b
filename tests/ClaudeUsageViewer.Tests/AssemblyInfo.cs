// The tests change process-wide environment variables and drive Windows Forms, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
