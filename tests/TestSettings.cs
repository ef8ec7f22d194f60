// Mono crashes now and then when serializer, registry and Windows Forms tests run side by side,
// so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
