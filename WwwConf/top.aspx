<%@ Page Language="C#" AutoEventWireup="false" Inherits="LANDETRO.Common.Web.FEViews.top" %>
<%@ Register TagPrefix="fe" Namespace="LANDETRO.Common.Web.FEViews" Assembly="BackEnd" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="BackEnd" %>
<html>
<head><link rel="stylesheet" type="text/css" href="css/console.css" /></head>
<body class="top">
<fe:ActionForm id="Form1" runat="server">
  <loc:StringsProvider id="StringsProvider1" runat="server" />
  <asp:Label id="txtTitle" runat="server" Text='<%# StringsProvider1.GetString("title") %>' />
</fe:ActionForm>
</body>
</html>
