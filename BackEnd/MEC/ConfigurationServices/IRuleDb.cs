/*
 * Read access to configuration rules: Read returns a rule by its path, and a rule gives a named
 * value singly through GetValue or as an indexed list through GetValueEx.
 */
using System;

namespace MEC.ConfigurationServices
{
    /// <summary>The rule store (served by SelraNix.ML.CS.ConfigurationService).</summary>
    public interface IRuleDb
    {
        IRule Read(string path);
    }

    public interface IRule
    {
        object GetValue(string name);
        IRuleValueList GetValueEx(string name);
    }

    public interface IRuleValueList
    {
        int Count { get; }
        object GetValue(string name, int index);
    }
}
