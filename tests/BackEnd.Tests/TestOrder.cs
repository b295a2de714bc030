// Firebird 3 embedded holds /tmp/firebird/fb_init for the life of each process with a database
// open (the Attendant of a fixture, for instance), so test classes that use Firebird in other
// processes must not run side by side: run the classes one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// Hosting ASP.NET pages on Mono leaves the test process reading its appSettings from the web
// configuration, which has none of app.config's: the classes that host pages run last.
[assembly: Xunit.TestCollectionOrderer("BackEnd.Tests.WebHostsLast", "BackEnd.Tests")]

namespace BackEnd.Tests
{
  using System.Collections.Generic;
  using System.Linq;
  using Xunit;
  using Xunit.Abstractions;

  public class WebHostsLast : ITestCollectionOrderer
  {
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
      return testCollections.OrderBy(c => c.DisplayName.EndsWith(".ItemListViewTests") ? 1 : 0).ThenBy(c => c.DisplayName);
    }
  }
}
