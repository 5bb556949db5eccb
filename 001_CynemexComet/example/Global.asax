<%@ Application Language="C#" %>
<script runat="server">
    /// <summary>
    /// Client needs a SynchronizationContext; Mono's ASP.NET gives none, so a plain one is set.
    /// </summary>
    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        if (System.Threading.SynchronizationContext.Current == null)
            System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Threading.SynchronizationContext());
    }
</script>
