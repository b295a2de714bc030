<%@ Page Language="C#" Inherits="LANDETRO.Common.Web.FEViews.BaseView" %>
<script runat="server">
	// Example context page: its form's controls are laid out inside the master page.
	public override string PageTitle { get { return "Example"; } }

	void btnSend_Click(object sender, EventArgs e)
	{
		lblEcho.Text = "Sent: " + Server.HtmlEncode(txtName.Text);
	}
</script>
<html>
<body>
<form id="Form1" runat="server">
  <asp:TextBox id="txtName" runat="server" />
  <asp:Button id="btnSend" runat="server" Text="Send" OnClick="btnSend_Click" />
  <asp:Label id="lblEcho" runat="server" />
</form>
</body>
</html>
