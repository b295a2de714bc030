using System.Collections;

namespace SelraNix.ML
{
    /// <summary>
    /// A mail item as the host passes it along its plug-in chain; keys are ItemSchema's
    /// </summary>
    public class Item
    {
        public Hashtable Properties = new Hashtable();
    }
}
