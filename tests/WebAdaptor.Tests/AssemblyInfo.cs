using Xunit;

// The load balancers' node lists are static and the stand-ins listen on fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
