/*
 * Exercises the quarantine items and filters stores through their Firebird data layers, on one
 * store shared by every test in the process. The first constructor call builds the store and sets
 * the static items and filters, and later instances see items set and return. AddItem writes an
 * item with its props, one part, one threat and one threat part. Def, Snap, SubjectHas and Count
 * turn a filter into a definition, a snapshot and an item count. Each test marks its items with a
 * random token or server name, so items that other tests leave in the shared store never match its
 * filters.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using MEC;
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.DAL.FB.QuarFilters;
using SelraNix.ML.QSS.DAL.FB.QuarItems;
using SelraNix.ML.QSS.DAL.QuarFilters;
using Xunit;

namespace BackEnd.Tests
{
  // The filters and items stores (007, 008, 010) on a store QSSFBCreate made where app.config says.
  public class DalTests
  {
    // app.config names the store relative to the working directory, as Firebird opens it.
    static readonly string Root = Path.GetFullPath("DalTestStore");
    /// <summary>
    /// Shared by every test. items is assigned last, so a failed set-up leaves it null and the next
    /// test's constructor builds the store again.
    /// </summary>
    static IItemsDal items;
    static IQssDalQuarFilters filters;

    /// <summary>
    /// Maps scan plug-in id 7, the one AddItem gives every threat, to the display name AV. Each
    /// read returns a new table.
    /// </summary>
    class PlugIns : IQssScanPlugInInfoManager
    {
      public Hashtable ScanPlugInInfoTable { get { Hashtable t = new Hashtable(); t[7] = new ScanPlugInInfoEntry("AV", false); return t; } }
    }

    public DalTests()
    {
      // Two constructors running at once cannot both build the store: the second waits here and
      // then finds items set.
      lock (Root)
      {
        if (items != null) return;
        // A store left by an earlier run is deleted, so the store is built fresh each time.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
        string output;
        // The creation tool must exit with 0; the text it returns in output is not checked.
        Assert.Equal(0, QSSFBCreateTests.Create(Root, out output));
        filters = FbQuarFilters.createDalFiltersInstance();
        Assert.Equal(QSSRESULT.SUCCESS, filters.initDalQuarFilters(new Hashtable()));
        IItemsDal dal = QuarItemsFBDal.createItemsDalInstance();
        Assert.Equal(QSSRESULT.SUCCESS, dal.initQssDal());
        items = dal;
      }
    }

    /// <summary>
    /// Each id is an upper-case GUID in braces. It is also used as the props id and, with .eml
    /// added, as the raw data file name. Every insert must return SUCCESS. subject and from may be
    /// null: FiltersItemsWithoutASubject needs a null subject, and FindsASenderWithAnUnderscore
    /// sets from.
    /// </summary>
    static string AddItem(string subject, string server, DateTime delivered, int scanResult, int threatPriority, string from = null)
    {
      string id = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
      Hashtable item = new Hashtable { { "itemid", id }, { "itempropsid", id }, { "itemrawbagfile", "" }, { "itemrawdatafile", id + ".eml" }, { "itemrawdataencodetype", 0 } };
      Assert.Equal(QSSRESULT.SUCCESS, items.insertQuarItem(item));
      Hashtable props = new Hashtable {
        { "itemid", id }, { "itempropsid", id }, { "itemservername", server }, { "itemsubject", subject }, { "itemdisplaysrcaddr", from },
        { "itemdeliverytime", delivered }, { "itemdeliverydatepart", delivered.Date }, { "itemdeliverytimepart", delivered },
        { "itemsourceclassid", 1 }, { "itemsourceid", 1 }, { "itemmultiparttype", 0 }, { "itempartcount", 1 }, { "itemthreatreport", "<report/>" },
        { "itemtopthreatparentpluginid", 0 }, { "itemtopthreatpluginid", 7 }, { "itemtopthreaterror", "virus" }, { "itemquarstoretime", 0 },
        { "itemsendername", "Sender" }, { "itemsenderemailaddress", "sender@example.com" }, { "itemaddrto", "rcpt@example.com" },
        { "itemsentrepresentingemailaddress", "rep@example.com" }, { "itemsubmittime", delivered }, { "itemscanresult", scanResult } };
      Assert.Equal(QSSRESULT.SUCCESS, items.insertItemProps(props, 1));
      // The part's id is the item id plus /1, and its threat's id adds /t, so the ids stay unique
      // across items.
      string partId = id + "/1";
      ArrayList parts = new ArrayList { new Hashtable { { "itemid", id }, { "partid", partId }, { "partindex", 0 }, { "partdisplayname", "a.exe" },
        { "partcontenttype", "application/octet-stream" }, { "partcontentlength", 3 }, { "partrendering", new byte[] { 1, 2, 3 } } } };
      Assert.Equal(QSSRESULT.SUCCESS, items.insertItemParts(parts, 1));
      ArrayList threats = new ArrayList { new Hashtable { { "itemid", id }, { "partid", partId }, { "threatid", partId + "/t" }, { "threatparentpluginid", 0 },
        { "threatpluginid", 7 }, { "threatpriority", threatPriority }, { "threatdetail", "EICAR" }, { "threatinfringedruleid", "rule1" } } };
      Assert.Equal(QSSRESULT.SUCCESS, items.insertItemThreats(threats, 1));
      ArrayList threatParts = new ArrayList { new Hashtable { { "itemid", id }, { "partid", partId }, { "parttopthreatpluginid", 7 }, { "parttopthreatdetail", "EICAR" } } };
      Assert.Equal(QSSRESULT.SUCCESS, items.insertItemThreatParts(threatParts, 1));
      return id;
    }

    /// <summary>
    /// Writes the filter into a definition named test. Any filter that is not a QuarSimpleFilter is
    /// cast to QuarComplexFilter.
    /// </summary>
    static QuarFilterDef Def(IQuarFilterBase filter)
    {
      QuarFilterDef def = new QuarFilterDef("test");
      if (filter is QuarSimpleFilter) ((QuarSimpleFilter)filter).SaveToFilterDef(def); else ((QuarComplexFilter)filter).SaveToFilterDef(def);
      return def;
    }

    /// <summary>
    /// With sortProp null no sort is set. Otherwise the snapshot sorts descending by that property,
    /// with perPage rows on each page.
    /// </summary>
    static IQuarSnapShotFromFilter Snap(IQuarFilterDef def, string sortProp, int perPage)
    {
      QuarSortPropsCollection sort = new QuarSortPropsCollection();
      if (sortProp != null) sort.addSortProp(new QuarSortProp(sortProp, SORTDIRECTION.DESCENDING));
      return items.getSnapShotFromFilter(new PlugIns(), new SelraNix.ML.QSS.Server.QssDirectoryServices(), def, sort, perPage);
    }

    /// <summary>
    /// An AND group: the subject starts with token, plus the also condition when one is given.
    /// Tokens are random, so only this test's items match.
    /// </summary>
    static QuarComplexFilter SubjectHas(string token, IQuarFilterBase also)
    {
      QuarComplexFilter f = new QuarComplexFilter(EXPRESSIONOPERATORS.AND);
      f.addCondition(new QuarSimpleFilter("ItemSubject", FILTEROPERATORS.FILTERFIELD_STARTS_W, token));
      if (also != null) f.addCondition(also);
      return f;
    }

    static int Count(IQuarSnapShotFromFilter snap)
    {
      int n;
      Assert.Equal(QSSRESULT.SUCCESS, snap.getNumOfItems(out n));
      return n;
    }

    [Fact]
    public void StoresAnItemWithMSecPropsPartsAndThreatsAndReadsItBack()
    {
      string id = AddItem("Hello", "mail1", DateTime.Now, 5, 3);
      // An item in the store gives RESULT_OK. MovesAnItemThroughTheDiscardQueue shows that a
      // discarded item gives RESULT_WARN.
      Assert.Equal(QSSRESULT.RESULT_OK, items.isItemInStore(id));
      int src;
      Assert.Equal(QSSRESULT.SUCCESS, items.getItemSourceID(id, out src));
      Assert.Equal(1, src);
      Hashtable props;
      Assert.Equal(QSSRESULT.SUCCESS, items.getItemProps(id, out props));
      Assert.Equal("Hello", props["itemsubject"]);
      Assert.Equal("Sender", props["itemsendername"]);
      Assert.Equal("rep@example.com", props["itemsentrepresentingemailaddress"]);
      ArrayList threats;
      Assert.Equal(QSSRESULT.SUCCESS, items.getItemFullThreatList(id, out threats));
      Assert.Equal("rule1", ((Hashtable)threats[0])["threatinfringedruleid"]);
      Hashtable part;
      Assert.Equal(QSSRESULT.SUCCESS, items.getItemPartProps(id, 0, out part));
      Assert.Equal("a.exe", part["partdisplayname"]);
      Assert.Equal(QSSRESULT.SUCCESS, items.getItemPartsThreatList(id, out threats));
      Assert.Equal("EICAR", ((Hashtable)threats[0])["parttopthreatdetail"]);
      Assert.Equal(QSSRESULT.SUCCESS, items.getItemExtProps(id, out props));
      // itemscanresult is read back through the extended props, not through getItemProps.
      Assert.Equal(5, props["itemscanresult"]);
      Assert.Contains("mail1", items.loadServernames());
      Assert.EndsWith(id + ".eml", items.getFullFilename(id));
    }

    [Fact]
    public void ListsAFilteredSortedSecondPage()
    {
      // Three items carry the token and one does not. Sorted by delivery time descending, with 2
      // rows a page, the 3 matches make 2 pages: page 1 holds c and b, and page 2 holds only a,
      // the oldest.
      string token = "pg" + Guid.NewGuid().ToString("N").Substring(0, 8);
      string oldest = AddItem(token + " a", "mail1", DateTime.Now.AddHours(-3), 0, 1);
      AddItem(token + " b", "mail1", DateTime.Now.AddHours(-2), 0, 1);
      AddItem(token + " c", "mail1", DateTime.Now.AddHours(-1), 0, 1);
      AddItem("other", "mail1", DateTime.Now, 0, 1);
      IQuarSnapShotFromFilter snap = Snap(Def(SubjectHas(token, null)), "itemdeliverytime", 2);
      Assert.Equal(3, Count(snap));
      int pages;
      Assert.Equal(QSSRESULT.SUCCESS, snap.getNumPages(out pages));
      Assert.Equal(2, pages);
      ArrayList page;
      Assert.Equal(QSSRESULT.SUCCESS, snap.getPage(2, out page));
      Hashtable row = (Hashtable)Assert.Single(page);
      Assert.Equal(oldest, row[ItemSchema.PROPNAME_ItemId]);
      // The top threat plug-in id 7 is shown by its PlugIns display name, AV.
      Assert.Equal("AV", row[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName]);
      Assert.Equal("Sender", row["itemsendername"]);
    }

    [Fact]
    public void LoadsASystemFilterForToday()
    {
      string id = AddItem("today item", "mail1", DateTime.Now, 0, 1);
      IQuarFilterDef def;
      Assert.Equal(QSSRESULT.SUCCESS, filters.loadFilterDef("today", out def));
      Assert.True(def.SysFilter);
      IQuarSimpleFilter cond = (IQuarSimpleFilter)QuarFilterCoDec.GetFilterFromDefString(def.FilterDefString);
      // The system filter today holds today's date written MM/dd/yyyy in the invariant culture.
      Assert.Equal(DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture), cond.FilterPropValue);
      // The new item is searched for in an unsorted first page of up to 1000 rows.
      IQuarSnapShotFromFilter snap = Snap(def, null, 1000);
      ArrayList page;
      Assert.Equal(QSSRESULT.SUCCESS, snap.getPage(1, out page));
      Assert.Contains(page.Cast<Hashtable>(), r => id.Equals(r[ItemSchema.PROPNAME_ItemId]));
    }

    [Fact]
    public void CreatesSavesLoadsAndPurgesAUserFilter()
    {
      IQuarFilterDef created;
      Assert.Equal(QSSRESULT.SUCCESS, filters.createFilterDef(out created));
      // Reuses the id that createFilterDef gave. The 7 is read back below as AutoPurgeInterval.
      QuarFilterDef def = new QuarFilterDef(created.FilterId, "Spam from x", false, true, 7, false, 0, 0, false, "", "", "");
      new QuarSimpleFilter("ItemSubject", FILTEROPERATORS.FILTERFIELD_STARTS_W, "x").SaveToFilterDef(def);
      Assert.Equal(QSSRESULT.SUCCESS, filters.saveFilterDef(def));
      // The second save of the same definition must also succeed, finding the row that the first
      // save wrote.
      Assert.Equal(QSSRESULT.SUCCESS, filters.saveFilterDef(def));
      IQuarFilterDef loaded;
      Assert.Equal(QSSRESULT.SUCCESS, filters.loadFilterDef(def.FilterId, out loaded));
      Assert.Equal("Spam from x", loaded.FilterDisplayName);
      Assert.Equal(7, loaded.AutoPurgeInterval);
      Assert.Equal("x", ((IQuarSimpleFilter)QuarFilterCoDec.GetFilterFromDefString(loaded.FilterDefString)).FilterPropValue);
      ArrayList ids;
      // The autopurge mask must list the new filter, whose definition has purge interval 7.
      Assert.Equal(QSSRESULT.SUCCESS, filters.getFilterIdListByMask((ulong)QSSFILTERSMASK.qssLOAD_AUTOPURGE_ENABLED, out ids));
      Assert.Contains(def.FilterId, ids.Cast<string>());
      // Purging the system filter today gives QSS_E_INVALID_FILTER_ID. The user filter is purged,
      // drops out of the list and can no longer be loaded, while today is still listed.
      Assert.Equal(QSSRESULT.QSS_E_INVALID_FILTER_ID, filters.purgeFilterDef("today"));
      Assert.Equal(QSSRESULT.SUCCESS, filters.purgeFilterDef(def.FilterId));
      Assert.Equal(QSSRESULT.SUCCESS, filters.getFilterIdList(out ids));
      Assert.DoesNotContain(def.FilterId, ids.Cast<string>());
      Assert.Equal(QSSRESULT.qssERROR, filters.loadFilterDef(def.FilterId, out loaded));
      Assert.Contains("today", ids.Cast<string>());
    }

    [Fact]
    public void MovesAnItemThroughTheDiscardQueue()
    {
      string id = AddItem("discard me", "mail1", DateTime.Now, 0, 1);
      Assert.Equal(QSSRESULT.SUCCESS, items.moveItemToDiscardQueue(id));
      // A discarded item that is still queued gives RESULT_WARN instead of RESULT_OK.
      Assert.Equal(QSSRESULT.RESULT_WARN, items.isItemInStore(id));
      ArrayList queue;
      Assert.Equal(QSSRESULT.SUCCESS, items.getQuarDiscardQueue(out queue));
      Assert.Contains(id, queue.Cast<string>());
      Hashtable entry;
      Assert.Equal(QSSRESULT.SUCCESS, items.getQuarDiscardItem(id, out entry));
      Assert.Equal(id + ".eml", entry["itemrawdatafile"]);
      // Dropping the metadata takes the item out of the discard queue.
      Assert.Equal(QSSRESULT.SUCCESS, items.doQuarDiscardItemMetaData(id));
      Assert.Equal(QSSRESULT.SUCCESS, items.getQuarDiscardQueue(out queue));
      Assert.DoesNotContain(id, queue.Cast<string>());
    }

    // Slip: the MSec plug-in's column types were SqlDbType, read as FbDbType, so GT became "=" on text.
    [Fact]
    public void FiltersAnMSecColumnAsANumber()
    {
      string token = "sr" + Guid.NewGuid().ToString("N").Substring(0, 8);
      // Scan results 5 and 0 are tested against GT 1: 5 > 1 matches and 0 does not, so the count
      // is exactly 1.
      AddItem(token, "mail1", DateTime.Now, 5, 1);
      AddItem(token, "mail1", DateTime.Now, 0, 1);
      Assert.Equal(1, Count(Snap(Def(SubjectHas(token, new QuarSimpleFilter("itemscanresult", FILTEROPERATORS.FILTERFIELD_GT, "1"))), null, 10)));
    }

    // Slip: the value "null" gave "col IS null" on a column the inner query did not select.
    [Fact]
    public void FiltersItemsWithoutASubject()
    {
      string server = "srv" + Guid.NewGuid().ToString("N").Substring(0, 8);
      // The random server name limits the filter to these two items. The value null must match the
      // item stored with no subject, not the one whose subject is has one.
      AddItem(null, server, DateTime.Now, 0, 1);
      AddItem("has one", server, DateTime.Now, 0, 1);
      QuarComplexFilter f = new QuarComplexFilter(EXPRESSIONOPERATORS.AND);
      f.addCondition(new QuarSimpleFilter("ItemServerName", FILTEROPERATORS.FILTERFIELD_EQ, server));
      f.addCondition(new QuarSimpleFilter("ItemSubject", FILTEROPERATORS.FILTERFIELD_EQ, "null"));
      Assert.Equal(1, Count(Snap(Def(f), null, 10)));
    }

    // Slip: a page sorted by a threat column ordered by a table the page query did not join.
    [Fact]
    public void SortsAPageByAThreatColumn()
    {
      string token = "tp" + Guid.NewGuid().ToString("N").Substring(0, 8);
      AddItem(token, "mail1", DateTime.Now, 0, 1);
      // Priorities are 1 and 9. Sorted descending by threatpriority, the priority 9 item must come
      // first on page 1.
      string top = AddItem(token, "mail1", DateTime.Now, 0, 9);
      ArrayList page;
      Assert.Equal(QSSRESULT.SUCCESS, Snap(Def(SubjectHas(token, null)), "threatpriority", 10).getPage(1, out page));
      Assert.Equal(top, ((Hashtable)page[0])[ItemSchema.PROPNAME_ItemId]);
    }

    // Slip: a mask with no known bit built "WHERE  ORDER BY".
    [Fact]
    public void ListsAllFiltersForAMaskWithoutAKnownBit()
    {
      Hashtable list;
      // The call must still succeed and list every filter, the system filter allitems among them.
      Assert.Equal(QSSRESULT.SUCCESS, filters.getFilterDefListByMask(0x10, out list));
      Assert.True(list.ContainsKey("allitems"));
    }

    // Slip: SaveFilterDef answered success when the save failed. An id longer than the column is
    // stored cut, so a second save of it is not found and its insert collides with the first.
    [Fact]
    public void ReportsAFailedSave()
    {
      IQuarFilterDef def;
      Assert.Equal(QSSRESULT.SUCCESS, filters.createFilterDefForMEC(out def, new string('m', 300)));
      Assert.Equal(QSSRESULT.SUCCESS, filters.saveFilterDef(def));
      Assert.NotEqual(QSSRESULT.SUCCESS, filters.saveFilterDef(def));
    }

    // Slip: sorted by item id, the derived table named itemid twice and the database refused it.
    [Fact]
    public void SortsByItemId()
    {
      string token = "id" + Guid.NewGuid().ToString("N").Substring(0, 8);
      string[] ids = { AddItem(token, "mail1", DateTime.Now, 0, 1), AddItem(token, "mail1", DateTime.Now, 0, 1) };
      IQuarSnapShotFromFilter snap = Snap(Def(SubjectHas(token, null)), "itemid", 10);
      Assert.Equal(2, Count(snap));
      ArrayList page;
      Assert.Equal(QSSRESULT.SUCCESS, snap.getPage(1, out page));
      // Sorted descending by item id, the id that compares greater ordinally comes first. Both
      // items share the token, so no other item can fall between them.
      Assert.Equal(string.CompareOrdinal(ids[0], ids[1]) > 0 ? ids[0] : ids[1], ((Hashtable)page[0])[ItemSchema.PROPNAME_ItemId]);
    }

    // Slip: a sender search escaped '_' as for LIKE, but runs as CONTAINING, which has no escape.
    [Fact]
    public void FindsASenderWithAnUnderscore()
    {
      string token = "us" + Guid.NewGuid().ToString("N").Substring(0, 8);
      AddItem("hello", "mail1", DateTime.Now, 0, 1, token + "_doe@example.com");
      Assert.Equal(1, Count(Snap(Def(new QuarSimpleFilter("ItemDisplaySrcAddr", FILTEROPERATORS.FILTERFIELD_STARTS_W, token + "_doe")), null, 10)));
    }

    // Slip: a group whose one condition could not be built was dropped and matched all, a wider list.
    [Fact]
    public void FailsAFilterWithAConditionItCannotBuild()
    {
      string token = "cf" + Guid.NewGuid().ToString("N").Substring(0, 8);
      AddItem(token, "mail1", DateTime.Now, 0, 1);
      QuarComplexFilter group = new QuarComplexFilter(EXPRESSIONOPERATORS.AND);
      // The nested group's sender condition is one the layer cannot build. The token's single item
      // would match the subject condition alone.
      group.addCondition(new QuarSimpleFilter("ItemSenderName", FILTEROPERATORS.FILTERFIELD_EQ, "Someone else"));
      IQuarFilterDef def = Def(SubjectHas(token, group));
      IQuarSnapShotFromFilter snap = Snap(def, null, 10);
      // A list that ignored the group would count that item. The snapshot must give 0, and a
      // refresh with the same definition must return a failure.
      Assert.Equal(0, Count(snap));
      Assert.NotEqual(QSSRESULT.SUCCESS, snap.refreshSnapShot(def, new QuarSortPropsCollection(), 10));
    }
  }
}
