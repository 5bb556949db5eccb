<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        Comet.Data = DataBox.Text;
        Comet.Register();
    }

    protected void PushButton_Click(object sender, EventArgs e)
    {
        Comet.Push();
    }

    protected void PublishButton_Click(object sender, EventArgs e)
    {
        Comet.Publish();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CometControl example</title>
</head>
<body>
    <form id="Form" runat="server">
        <asp:TextBox ID="DataBox" runat="server" />
        <asp:Button ID="PushButton" runat="server" Text="Push" OnClick="PushButton_Click" />
        <asp:Button ID="PublishButton" runat="server" Text="Publish" OnClick="PublishButton_Click" />
        <cynemex:CometControl ID="Comet" runat="server" Channel="news" Debug="true" />
    </form>
</body>
</html>
