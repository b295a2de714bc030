<%@ Page Language="C#" AutoEventWireup="false" Inherits="LANDETRO.Common.Web.FEViews.warning" %>
<%@ Register TagPrefix="fe" Namespace="LANDETRO.Common.Web.FEViews" Assembly="BackEnd" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="BackEnd" %>
<html>
<head>
<title><%# StringsProvider1.GetString("title") %></title>
<link rel="stylesheet" type="text/css" href="css/console.css" />
</head>
<body class="warning">
<fe:ActionForm id="Form1" runat="server">
  <loc:StringsProvider id="StringsProvider1" runat="server" />
  <p><asp:Label id="lbl_Thanks" runat="server" Text='<%# StringsProvider1.GetString("lbl_Thanks") %>' /></p>
  <p><asp:Label id="lbl_Desc" runat="server" Text='<%# StringsProvider1.GetString("lbl_Desc") %>' />
     <asp:Label id="lbl_DaysLeft" runat="server" /></p>
  <p><asp:Label id="lbl_ExpiryLabel" runat="server" Text='<%# StringsProvider1.GetString("lbl_ExpiryLabel") %>' />
     <asp:Label id="lbl_ExpiryDate" runat="server" /></p>
  <table class="counters">
    <tr><td><asp:Label id="lbl_Processed" runat="server" Text='<%# StringsProvider1.GetString("lbl_Processed") %>' /></td>
        <td><asp:Label id="lbl_NoOfProcessed" runat="server" Text="-" /></td></tr>
    <tr><td><asp:Label id="lbl_Quarantined" runat="server" Text='<%# StringsProvider1.GetString("lbl_Quarantined") %>' /></td>
        <td><asp:Label id="lbl_NoOfQuarantined" runat="server" Text="-" /></td></tr>
  </table>
  <p><asp:Label id="lbl_Eval" runat="server" /></p>
  <p><asp:ImageButton id="ibtn_Image" runat="server" Width="120" Height="30" AlternateText="Buy now" />
     <asp:Image id="extendEvalbtn" runat="server" Width="120" Height="30" AlternateText="Extend evaluation" /></p>
</fe:ActionForm>
</body>
</html>
