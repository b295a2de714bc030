using Xunit;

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
