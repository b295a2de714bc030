<%@ Page Language="C#" AutoEventWireup="false" Inherits="LANDETRO.Common.Web.FEViews.Master" %>
<%@ Register TagPrefix="fe" Namespace="LANDETRO.Common.Web.FEViews" Assembly="BackEnd" %>
<%@ Register TagPrefix="radW" Namespace="Telerik.WebControls" Assembly="BackEnd" %>
<html>
<head>
<title><%# PageTitle %></title>
<%# ContextMetaData %>
<link rel="stylesheet" type="text/css" href="<%# ResolveUrl("~/css/console.css") %>" />
</head>
<body class="master">
<div class="masterTitle"><%# PageTitle %></div>
<fe:ActionForm id="Form1" runat="server">
  <div class="masterContext">
    <asp:PlaceHolder id="masterContextContainer" runat="server" />
  </div>
  <asp:Label id="showwindowlabel" runat="server" />
  <radW:RadWindowManager id="RadWindowManager1" runat="server">
    <Windows>
      <radW:RadWindow id="evalWindow" runat="server" Title="Evaluation" Width="460px" Height="340px" Modal="true" />
    </Windows>
  </radW:RadWindowManager>
  <asp:Literal id="Literal1" runat="server" />
</fe:ActionForm>
<script type="text/javascript">
  if (typeof daysleft != 'undefined' && window.GetRadWindowManager) {
    GetRadWindowManager().Open('<%# ResolveUrl("~/warning.aspx") %>?daysleft=' + daysleft + '&isextended=' + isextended
      + '&dtExp=' + encodeURIComponent(dtExp) + '&isNfr=' + isNfr, 'evalWindow');
  }
</script>
</body>
</html>
