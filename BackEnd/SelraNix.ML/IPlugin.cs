using System;
using System.Collections;

namespace SelraNix.ML
{
    /// <summary>
    /// A plug-in of the mail-processing host's chain (RAPlugin is one)
    /// </summary>
    public interface IPlugin
    {
        bool Init(IHost Host);
        bool ProcessItem(Item item, Hashtable infringedRules, ref PluginFlags flags);
        bool Uninit();
    }

    /// <summary>
    /// Flags a plug-in hands on to the next plug-in in the chain
    /// </summary>
    [Flags]
    public enum PluginFlags
    {
        ppfStopNoReset = 1
    }
}
