/*
 * Adds skin selection to the base control: it picks a skin name, builds the URLs of that skin's
 * stylesheet and images, and writes the markup that loads the stylesheet at run time or in the
 * designer. Skin falls back from view state to an application setting to the Default skin, and
 * SkinsPath from view state to a Skins folder under RadControlsDir and the control title; SkinUrl
 * joins both through ResolveAbsoluteUrl. At run time RenderRuntimeSkin emits a once-per-request
 * client call that appends the stylesheet, while RenderDesignTimeStyleSheet writes a link tag or
 * an @import block for the designer.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.UI;

namespace Telerik.RadWindowUtils
{
    public abstract class RadSkinnableControl : RadControl
    {
        #region Private Field

        /// <summary>
        /// When true, RenderDesignTimeStyleSheet writes a link tag instead of a style block.
        /// </summary>
        bool _autoFormat;
        #endregion

        #region Internal Properties

        internal bool AutoFormat
        {
            get
            {
                return _autoFormat;
            }
            set
            {
                _autoFormat = value;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the skin
        /// </summary>
        /// <remarks>Sets or returns the name of the skin to apply to the control.</remarks>
        [
        Bindable(true),
        Category("Appearance"),
        Description("The skin used by the control.")
        ]
        public virtual string Skin
        {
            get
            {
                // Precedence: the value set on this instance, then the Skin application setting,
                // then WebResourceSkin.
                if (ViewState["Skin"] == null)
                {
                    string skin = ConfigurationSettings.AppSettings["Telerik.WebControls.Skin"];
                    if (skin != null)
                    {
                        return skin;
                    }
                    return this.WebResourceSkin;
                }
                return (string)ViewState["Skin"];
            }
            set
            {
                ViewState["Skin"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the skins path
        /// </summary>
        /// <remarks>Sets or returns the absolute URL of the skin path </remarks>
        [
        Category("Appearance"),
        Description("The path to the skin folder."),
        Bindable(true)
        ]
        public virtual string SkinsPath
        {
            get
            {
                if (ViewState["SkinsPath"] == null)
                {
                    // The default, e.g. ~/RadControls/ with title T, is ~/RadControls/T/Skins;
                    // SkinUrl adds the missing trailing slash.
                    return RadControl.EndWithSlash(this.RadControlsDir) + ControlHelper.ControlTitle + "/Skins";
                    
                }
                return (string)ViewState["SkinsPath"];
            }
            set
            {
                ViewState["SkinsPath"] = value;
            }
        }
        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the skin which is faulted on and can be loaded from Web Resources.
        /// </summary>
        internal virtual string WebResourceSkin
        {
            get
            {
                return "Default";
            }
        }

        internal string SkinUrl
        {
            get
            {
                // e.g. with SkinsPath ~/RadControls/T/Skins, skin Default and application /app/
                // this gives /app/RadControls/T/Skins/Default/styles.css.
                return ResolveAbsoluteUrl(RadControl.EndWithSlash(SkinsPath) + RadControl.EndWithSlash(Skin)) + CssFileName;
                
            }
        }

        internal string GetImageUrl(string imageName)
        {
            return ResolveAbsoluteUrl(RadControl.EndWithSlash(SkinsPath) + RadControl.EndWithSlash(Skin)) + imageName;
        } 

        internal virtual string CssFileName
        {
            get
            {
                return "styles.css";
            }
        }
        
        internal bool EmptySkin()
        {
            // The skin name None turns off stylesheet output in RenderRuntimeSkin.
            return Skin == "None";
        }

        internal void RenderRuntimeSkin(HtmlTextWriter output)
        {
            // Hidden span with an id built from ClientID, rendered even when no skin is used.
            output.AddAttribute("id", ClientID + "StyleSheetHolder");
            output.AddStyleAttribute("display", "none");
            output.RenderBeginTag("span");
            output.RenderEndTag();

            this.RenderAdditionalStylesheets(output);
            if (!EmptySkin())
            {
                bool inAjax = InCallback;
                string url = this.SkinUrl;

                // An empty skin name skips the disk check; otherwise the stylesheet call is
                // emitted only if the file exists at the mapped URL.
                if (this.Skin == string.Empty || File.Exists(this.Context.Server.MapPath(url)))
                {
                    // Keyed by the URL, so controls sharing a skin emit one AppendStyleSheet call
                    // per request, passing the callback flag, ClientID and URL.
                    RenderScriptOnce(output, url, string.Format(@"RadControlsNamespace.AppendStyleSheet({2}, '{0}', '{1}');", ClientID, url, inAjax.ToString().ToLower()));
                }               
            }
        }

        internal virtual void RenderAdditionalStylesheets(HtmlTextWriter output)
        {

        }

        internal virtual void RenderAdditionalDesignTimeStylesheets(HtmlTextWriter output)
        {

        }


        internal static bool InCallback
        {
            get
            {
                bool inCallback = false;
                // A callback is recognised only by the request value httprequest equal to true,
                // which HttpRequest looks up in the query string, form, cookies and server
                // variables.
                if (HttpContext.Current != null && HttpContext.Current.Request["httprequest"] == "true")
                {
                    inCallback = true;
                }

                return inCallback;
            }
        }

        internal void RenderDesignTimeStyleSheet(HtmlTextWriter output)
        {
            this.RenderAdditionalDesignTimeStylesheets(output);
            if (AutoFormat)
            {
                output.AddAttribute(HtmlTextWriterAttribute.Href, SkinUrl);
                output.AddAttribute("rel", "stylesheet");
                output.RenderBeginTag(HtmlTextWriterTag.Link);
                output.RenderEndTag();
            }
            else
            {
                output.RenderBeginTag(HtmlTextWriterTag.Style);
                // UseWebResourceSkin returns false, so the @import of SkinUrl is always written.
                if (!UseWebResourceSkin())
                {
                    output.Write("@import url('" + SkinUrl + "');");
                }
                output.RenderEndTag();
            }
        }

        internal string RuntimeSkin
        {
            get
            {
                // Since UseWebResourceSkin returns false, this yields Skin.
                if (this.UseWebResourceSkin())
                {
                    return this.WebResourceSkin;
                }
                return this.Skin;
            }
        }

        internal bool UseWebResourceSkin()
        {
            return false;
        }


        #endregion
    }
}
