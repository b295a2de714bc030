// Stand-in for the LANDETRO.UserLookups COM library (the directory user locators): its interfaces as
// 004 RAPlugin calls them. FileDirectory.cs is the directory behind them.
using System;

namespace LANDETRO.UserLookups
{
    public enum SearchTypeEnum
    {
        SimpleSearch,
        ExtLookup
    }

    public interface IGFIUser
    {
        void Open();
        object GetProp(string name);
    }

    public interface IGFIUserLocator
    {
        IGFIUser FindUser(SearchTypeEnum searchType, string name);
    }

    public interface IGFIDB
    {
        void Open(int flags, string config);
        void Close();
    }
}
