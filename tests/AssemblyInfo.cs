using System.Runtime.CompilerServices;
using Xunit;

// The game stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
