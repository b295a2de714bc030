/*
 * Marker with no data: a class carrying it is treated as a master page.
 */
using System;

namespace LANDETRO.Common.Web.FEViews
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MasterPageAttribute : Attribute
    {
    }
}
