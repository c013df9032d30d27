using Xunit;

// The translators keep static state (units multiplier, HVM200 column layout), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
