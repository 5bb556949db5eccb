/*
 * An ASP.NET web control that registers a channel and authentication string with the comet
 * service, then emits the browser-side script that connects to it. Its settings live in view
 * state: the authentication string becomes a GUID on first read, and the channel falls back to
 * "channel". Register runs before pre-render. It sends these settings through a short-lived Client
 * and sets a per-instance flag. Only when that flag is set do OnPreRender add the script includes
 * and Render write the inline Comet constructor. Push and Publish each open their own Client and
 * send the current Data.
 */
using System;
using System.Web.UI;
using System.ComponentModel;

[assembly: WebResource("Cynemex.Comet.comet.js", "text/javascript")]
[assembly: WebResource("Cynemex.Comet.swfobject.js", "text/javascript")]
[assembly: WebResource("Cynemex.Comet.comet.swf", "application/x-shockwave-flash")]
[assembly: WebResource("Cynemex.Comet.expressinstall.swf", "application/x-shockwave-flash")]

namespace Cynemex.Comet
{
    /// <summary>
    /// Markup between the control's tags is parsed into Data rather than into child controls, and
    /// Data is also the control's value property.
    /// </summary>
    [
    ToolboxData("<{0}:CometControl runat=\"server\"></{0}:CometControl>"), 
    DefaultProperty("Data"),
    ParseChildren(true, "Data"),
    ControlValueProperty("Data")
    ]
    public class CometControl : System.Web.UI.WebControls.WebControl
    {
        /// <summary>
        /// Held only in the field, not in view state, so it starts false on every request; Register
        /// has to be called again for the control to render anything.
        /// </summary>
        private bool registered = false;

        public String CometAuthenticationString
        {
            get
            {
                // The generated GUID is stored back, so later reads, and postbacks that carry the
                // view state, see the same string rather than a fresh one.
                if (this.ViewState["CometAuthenticationString"] == null)
                    this.ViewState["CometAuthenticationString"] = Guid.NewGuid().ToString();

                return (String)this.ViewState["CometAuthenticationString"];
            }
            set
            {
                this.ViewState["CometAuthenticationString"] = value;
            }
        }

        public String Channel
        {
            get
            {
                // Goes through the setter so the default is stored in view state; an unset channel
                // reads and persists as "channel".
                if (this.ViewState["Channel"] == null)
                    this.Channel = "channel";
                return (String)this.ViewState["Channel"];
            }
            set
            {
                this.ViewState["Channel"] = value;
            }
        }

        [DefaultValue("")]
        public String Data
        {
            get
            {
                // Null until assigned, because DefaultValue only guides designer serialization and
                // does not initialize the value.
                return (String)this.ViewState["Data"];
            }
            set
            {
                this.ViewState["Data"] = value;
            }
        }

        public Boolean AutoConnect
        {
            get
            {
                // A missing view state entry means true, so the script connects on load unless
                // AutoConnect is explicitly set false.
                if (this.ViewState["AutoConnect"] != null)
                    return (Boolean)this.ViewState["AutoConnect"];
                else
                    return true;
            }
            set
            {
                this.ViewState["AutoConnect"] = value;
            }
        }

        public Boolean Debug
        {
            get
            {
                if (this.ViewState["Debug"] != null)
                    return (Boolean)this.ViewState["Debug"];
                else
                    return false;
            }
            set
            {
                this.ViewState["Debug"] = value;
            }
        }
        

        /// <summary>
        /// Register this control's properties with the service
        /// </summary>
        public void Register()
        {
            // Both checks read through getters that fill in defaults, so this only throws when an
            // empty string was explicitly assigned.
            if(String.IsNullOrEmpty(this.CometAuthenticationString) || String.IsNullOrEmpty(this.Channel))
                throw new ArgumentNullException();
            // A second call on the same instance in one request is rejected; the flag resets with
            // the next request.
            if(this.registered)
                throw new InvalidOperationException("Already registered");

            // Each call opens, connects and disposes its own Client, so no connection outlives the
            // method.
            using (Client client = new Client())
            {
                client.Connect();
                client.Register(this.CometAuthenticationString, this.Channel, this.Data);
            }

            // Set only after the service call returns without throwing, so a failed registration
            // leaves the control unrendered.
            this.registered = true;
        }

        public void Push()
        {
            using (Client client = new Client())
            {
                client.Connect();
                // Sends the authentication string along with channel and data, and does not
                // require Register to have run.
                client.Push(this.CometAuthenticationString, this.Channel, this.Data);
            }
        }

        /// <summary>
        /// Publish an event
        /// </summary>
        public void Publish()
        {
            using (Client client = new Client())
            {
                client.Connect();
                // Sends only channel and data; unlike Push, the authentication string is not
                // passed.
                client.Publish(this.Channel, this.Data);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Nothing is added to the page unless Register ran earlier in this request.
            if (!this.registered)
                return;

            if (this.AutoConnect)
            {
                // Marks the response as not storable by caches whenever the script will connect on
                // load.
                System.Web.HttpContext.Current.Response.Cache.SetNoStore();
            }

            // Includes are keyed by resource name, so several controls on one page add each script
            // only once.
            this.Page.ClientScript.RegisterClientScriptInclude(
                "Cynemex.Comet.comet.js",
                this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Cynemex.Comet.comet.js")
            );

            this.Page.ClientScript.RegisterClientScriptInclude(
                "Cynemex.Comet.swfobject.js",
                this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Cynemex.Comet.swfobject.js")
            );
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // No wrapper tag or base rendering is written, so an unregistered control produces
            // empty output.
            if (!this.registered)
                return;

            // String settings go through Utility.SerializeJSON, while the port is written as a
            // bare number and the SWF resource URLs are wrapped in literal quotes. swf_name is
            // fixed, so the script always refers to the Flash object by that one name.
            writer.Write("\r\n" +
                "<script type=\"text/javascript\">\r\n" +
                "    var comet = new Comet({\r\n" +
                "        host: " + Utility.SerializeJSON(ClientConfiguration.Instance.CometHostname) + ",\r\n" +
                "        port: " + ClientConfiguration.Instance.CometPort.ToString() + ",\r\n" +
                "        comet_authentication_string: " + Utility.SerializeJSON(this.CometAuthenticationString) + ",\r\n" +
                "        channel: " + Utility.SerializeJSON(this.Channel) + ",\r\n" +
                "        swf_address: \"" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Cynemex.Comet.comet.swf") + "\",\r\n" +
                "        ei_swf_address: \"" + this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Cynemex.Comet.expressinstall.swf") + "\",\r\n" +
                "        swf_name: \"comet_flash\",\r\n" +
                "        auto_connect: " + Utility.SerializeJSON(this.AutoConnect) + ",\r\n" +
                "        debug: " + Utility.SerializeJSON(this.Debug) + "\r\n" +
                "    });\r\n" +
                "</script>\r\n");
        }
    }
}
