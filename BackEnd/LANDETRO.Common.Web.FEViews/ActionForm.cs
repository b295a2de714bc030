/*
 * Renders a form tag with no action attribute, while name, method, the other attributes and the
 * client id are still written.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace LANDETRO.Common.Web.FEViews
{
    public class ActionForm : HtmlForm
    {
        protected override void RenderAttributes(HtmlTextWriter writer)
        {
            writer.WriteAttribute("name", this.Name);
            // Each attribute written directly is removed from the collection so that
            // Attributes.Render does not emit it a second time.
            Attributes.Remove("name");

            writer.WriteAttribute("method", Method);
            Attributes.Remove("method");

            Attributes.Remove("action");
            Attributes.Render(writer);

            if (ID != null)
            {
                writer.WriteAttribute("id", this.ClientID);
            }
        }
    }
}
