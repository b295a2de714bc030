using Xunit;

// The programs under test share Firebird's embedded engine locks across processes: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
  public class BuildTests
  {
    [Fact]
    public void BackEndAssemblyLoads()
    {
      Assert.Equal("BackEnd", typeof(BackEnd.AssemblyMarker).Assembly.GetName().Name);
    }
  }
}
