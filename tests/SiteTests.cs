/*
 * Copies the example site and the test output's assemblies into a temporary folder, hosts that
 * folder in an ASP.NET application domain, and renders Default.aspx against a running ServerHost.
 * The page must reference two WebResource.axd scripts, serve the control's browser script and the
 * swfobject library, and construct Comet with the configured host, port and channel. Rendering it
 * must also register with the server.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// Runs requests in the ASP.NET application domain of a copy of the example site.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// Runs one request for the page and query inside the hosting domain and returns all the
        /// text the page wrote.
        /// </summary>
        public string Get(string page, string query)
        {
            StringWriter writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
            return writer.ToString();
        }
    }

    /// <summary>
    /// The example page, whose CometControl registers on every request, against the real server.
    /// </summary>
    public class SiteTests : IDisposable
    {
        private ServerHost host = new ServerHost();

        [Fact]
        public void RegisteredPageIncludesBothScriptsAndConstructsComet()
        {
            string site = Path.Combine(Path.GetTempPath(), "cynemex-example");
            string output = AppDomain.CurrentDomain.BaseDirectory;
            // The example folder is found relative to the test output directory, so the test
            // depends on that folder layout.
            string example = Path.Combine(output, "../../../../001_CynemexComet/example");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string file in Directory.GetFiles(example))
                File.Copy(file, Path.Combine(site, Path.GetFileName(file)), true);
            // Every dll from the test output goes into the site's bin folder, so the hosted domain
            // can load them.
            foreach (string file in Directory.GetFiles(output, "*.dll"))
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)), true);
            // SiteHost derives from MarshalByRefObject, so the returned object is a proxy and Get
            // runs inside the new domain.
            SiteHost siteHost = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);

            string page = siteHost.Get("Default.aspx", "");
            // Script URLs in the page are HTML-encoded, so each captured query is decoded before
            // it is requested.
            MatchCollection scripts = Regex.Matches(page, "<script src=\"/WebResource.axd\\?([^\"]+)\"");
            Assert.Equal(2, scripts.Count);
            Assert.StartsWith("/*\n * The browser end of CometControl", siteHost.Get("WebResource.axd", HttpUtility.HtmlDecode(scripts[0].Groups[1].Value)));
            Assert.Contains("var swfobject=", siteHost.Get("WebResource.axd", HttpUtility.HtmlDecode(scripts[1].Groups[1].Value)));
            // The authentication string must be 36 characters made of lowercase hex digits and
            // dashes.
            Assert.Matches("new Comet\\(\\{\\s+host: \"localhost\",\\s+port: 5002,\\s+comet_authentication_string: \"[-0-9a-f]{36}\",\\s+channel: \"news\",", page);
            Assert.Matches("swf_address: \"/WebResource.axd\\?[^\"]+\",\\s+ei_swf_address: \"/WebResource.axd\\?[^\"]+\",\\s+swf_name: \"comet_flash\",\\s+auto_connect: true,\\s+debug: true", page);
            // The page registers on every request, and the server logs that event.
            host.Expect("log Event");
        }

        public void Dispose()
        {
            host.Dispose();
        }
    }
}
