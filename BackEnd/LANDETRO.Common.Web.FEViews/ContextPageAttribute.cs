/*
 * Marks a page class as a context page and can name a master page alias, which the master page
 * lookup uses to pick a configured page; the alias defaults to empty.
 */
using System;

namespace LANDETRO.Common.Web.FEViews
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContextPageAttribute : Attribute
    {
        private string _MasterPageAlias = "";

        public ContextPageAttribute()
        {
        }

        public ContextPageAttribute(string masterPageAlias)
        {
            _MasterPageAlias = masterPageAlias;
        }

        public string MasterPageAlias
        {
            get
            {
                return _MasterPageAlias;
            }
            set
            {
                _MasterPageAlias = value;
            }
        }
    }
}
