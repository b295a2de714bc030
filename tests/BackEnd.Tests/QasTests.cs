/*
 * Runs the plugin once per test in a fresh AppDomain, over a throwaway product folder and registry
 * key, then checks the item's To list, the returned flags and the files left in Pickup. The
 * constructor writes the folder, the registry entries, the raw message in MiddleQueue and an
 * app.config. The registry entries point source 1's user lookup at users.xml through a class id.
 * Process writes the rule for one test, loads the config into a new domain and calls Host across
 * the domain boundary. Dispose removes the product key and the folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SelraNix.ML;
using MEC;
using SelraNix.ML.CS;
using SelraNix.ML.QAS.Plugins;
using Xunit;

namespace BackEnd.Tests
{
  // RAPlugin (004) as its host runs it: one item through Init, ProcessItem and Uninit, in an AppDomain
  // whose .config names a product folder (registrykey.ini, MiddleQueue, users file) and rules file.
  public class QasTests : IDisposable
  {
    /// <summary>
    /// The sources entry refers to this id in braces, and the CLSID entry maps it to a class and
    /// assembly name.
    /// </summary>
    const string Clsid = "3c7d1f0e-8a52-4b0e-9d61-5a2f4e9b7c13";
    string _root = Path.Combine(Path.GetTempPath(), "qas-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The GUID suffix gives each test instance its own key, so concurrent or earlier runs do not
    /// share settings.
    /// </summary>
    string _key = "SOFTWARE\\BackEndTestsQas" + Guid.NewGuid().ToString("N");

    public QasTests()
    {
      Directory.CreateDirectory(Path.Combine(_root, "MiddleQueue"));
      Directory.CreateDirectory(Path.Combine(_root, "Pickup"));
      File.WriteAllText(Path.Combine(_root, "registrykey.ini"), "[registrykey]\r\nusekey=" + _key + "\r\n");
      using (RegistryKey k = Registry.LocalMachine.CreateSubKey(_key + "\\sources\\1"))
      {
        k.SetValue("ul", "{" + Clsid + "}");
        k.SetValue("connectionstring", Path.Combine(_root, "users.xml"));
      }
      // Dispose removes only _key, so this CLSID entry stays behind, and each run writes the same
      // values over it.
      using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Classes\\CLSID\\{" + Clsid + "}\\InprocServer32"))
      {
        k.SetValue("Class", "LANDETRO.UserLookups.FileDirectory");
        k.SetValue("Assembly", "BackEnd");
      }
      // u1 and u2 are the ids the rules name, and their mail addresses are matched against the
      // item's recipients.
      File.WriteAllText(Path.Combine(_root, "users.xml"),
        "<users><user><id>u1</id><mail>boss@local.test</mail></user><user><id>u2</id><mail>clerk@local.test</mail></user></users>");
      // The raw message has a Message-ID that the copy in Pickup must carry as X-OldMsgId.
      File.WriteAllText(Path.Combine(_root, "MiddleQueue", "item.eml"),
        "From: x@remote.test\r\nTo: boss@local.test\r\nMessage-ID: <old@remote.test>\r\nSubject: hi\r\n\r\nbody\r\n");
      // The new AppDomain gets these settings through AppDomainSetup.ConfigurationFile.
      File.WriteAllText(Path.Combine(_root, "app.config"), "<configuration><appSettings>"
        + "<add key=\"ProductPath\" value=\"" + _root + "\" />"
        + "<add key=\"RulesPath\" value=\"" + Path.Combine(_root, "rules.xml") + "\" />"
        + "<add key=\"PickupFolder\" value=\"" + Path.Combine(_root, "Pickup") + "\" />"
        + "</appSettings></configuration>");
    }

    public void Dispose()
    {
      Registry.LocalMachine.DeleteSubKeyTree(_key, false);
      Directory.Delete(_root, true);
    }

    string[] Process(string rule, string to)
    {
      // Rules are rewritten for each call: the general rule sets LOCALDOMAIN to local.test, and
      // rule r1 holds the values the test passes in.
      File.WriteAllText(Path.Combine(_root, "rules.xml"), "<rules usn=\"1\">"
        + "<rule path=\"Rule://general/&lt;General&gt;\"><value name=\"LOCALDOMAIN\">local.test</value></rule>"
        + "<rule path=\"Rule://content/r1\">" + rule + "</rule></rules>");
      AppDomainSetup setup = new AppDomainSetup();
      setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
      setup.ConfigurationFile = Path.Combine(_root, "app.config");
      // A new domain per call reads app.config and rules.xml afresh, and unloading it keeps loaded
      // state from carrying into the next test.
      AppDomain domain = AppDomain.CreateDomain("qas", null, setup);
      try
      {
        // Host derives from MarshalByRefObject, so this is a proxy and Process runs inside the new
        // domain; only the string array crosses back.
        Host host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
        return host.Process(to);
      }
      finally
      {
        AppDomain.Unload(domain);
      }
    }

    /// <summary>
    /// Acts as the plugin's IHost and offers no services, returning null for every request.
    /// </summary>
    public class Host : MarshalByRefObject, IHost
    {
      public object QueryForService(Services service)
      {
        return null;
      }

      public string[] Process(string to)
      {
        // Item as a host would hand it over: the To list, the sender, the raw file as a bare name
        // while the file sits in MiddleQueue, and source 0/1, matching the sources\1 key.
        Item item = new Item();
        item.Properties[ItemSchema.PROPID_ItemAddrTo] = to;
        item.Properties[ItemSchema.PROPID_ItemSenderEmailAddress] = "x@remote.test";
        item.Properties[ItemSchema.PROPID_ItemRawDataFile] = "item.eml";
        item.Properties[ItemSchema.PROPID_ItemSourceClassId] = 0u;
        item.Properties[ItemSchema.PROPID_ItemSourceId] = 1u;
        Hashtable rules = new Hashtable();
        // Only rule r1 is passed, read through the configuration service inside this domain, which
        // takes the file named by RulesPath.
        rules["Rule://content/r1"] = ConfigurationService.CreateInstance().Read("Rule://content/r1");
        PluginFlags flags = 0;
        RAPlugin plugin = new RAPlugin();
        plugin.Init(this);
        // flags starts at 0 and comes back by ref; its ToString is what the tests compare, for
        // example "0" or "ppfStopNoReset".
        plugin.ProcessItem(item, rules, ref flags);
        plugin.Uninit();
        return new string[] { (string)item.Properties[ItemSchema.PROPID_ItemAddrTo], flags.ToString() };
      }
    }

    const string BlockExclude = "<value name=\"BLOCK\" type=\"System.Boolean\">True</value><value name=\"EXCLUDE\" type=\"System.Boolean\">True</value>";

    [Fact]
    public void BlockRuleCopiesToExemptAndExternalAndNarrowsTo()
    {
      // u1 is the boss address, so the boss is taken off To and copied along with the remote y
      // address, while clerk stays with a trailing semicolon and flags stay 0.
      string[] result = Process(BlockExclude + "<user>u1</user>", "SMTP:boss@local.test;SMTP:clerk@local.test;SMTP:y@remote.test");

      Assert.Equal(new string[] { "SMTP:clerk@local.test;", "0" }, result);
      string copy = File.ReadAllText(Directory.GetFiles(Path.Combine(_root, "Pickup")).Single());
      Assert.Contains("X-OldMsgId: <old@remote.test>", copy);
      Assert.Matches("Message-ID: <?[0-9a-f-]{36}@mailsecurity", copy);
      // One x-receiver line for each address taken from the item, in the item's order, after the
      // x-sender line.
      Assert.StartsWith("x-sender: x@remote.test\r\nx-receiver: boss@local.test\r\nx-receiver: y@remote.test\r\n", copy);
    }

    [Fact]
    public void DirectoryMailInCapitalsMatchesRecipient()
    {
      // Mixed-case directory mail must still match the lower-case recipient.
      File.WriteAllText(Path.Combine(_root, "users.xml"), "<users><user><id>u1</id><mail>Boss@Local.TEST</mail></user></users>");

      string[] result = Process(BlockExclude + "<user>u1</user>", "SMTP:boss@local.test;SMTP:clerk@local.test");

      Assert.Equal(new string[] { "SMTP:clerk@local.test;", "0" }, result);
    }

    [Fact]
    public void FailedCopyLeavesRecipientsOnItem()
    {
      // Pickup becomes an empty file of that name, so the copy cannot be written there.
      Directory.Delete(Path.Combine(_root, "Pickup"));
      File.WriteAllText(Path.Combine(_root, "Pickup"), "");

      string[] result = Process(BlockExclude + "<user>u1</user>", "SMTP:boss@local.test;SMTP:clerk@local.test;SMTP:y@remote.test");

      // When the copy fails, To is left exactly as it was and flags stay 0.
      Assert.Equal(new string[] { "SMTP:boss@local.test;SMTP:clerk@local.test;SMTP:y@remote.test", "0" }, result);
    }

    [Fact]
    public void EveryRecipientExemptStopsTheChain()
    {
      // Both local recipients are exempt, so To ends empty and the flags ask the chain to stop.
      string[] result = Process(BlockExclude + "<user>u1</user><user>u2</user>", "SMTP:boss@local.test;SMTP:clerk@local.test");

      Assert.Equal(new string[] { "", "ppfStopNoReset" }, result);
    }

    [Fact]
    public void ExcludeRuleWithoutUsersLeavesItemUnchanged()
    {
      // With no users nothing is exempt: To is unchanged and nothing is written to Pickup.
      string[] result = Process(BlockExclude, "SMTP:boss@local.test;SMTP:y@remote.test");

      Assert.Equal(new string[] { "SMTP:boss@local.test;SMTP:y@remote.test", "0" }, result);
      Assert.Empty(Directory.GetFiles(Path.Combine(_root, "Pickup")));
    }
  }
}
