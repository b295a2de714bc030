<%@ Page Language="C#" AutoEventWireup="false" Inherits="LANDETRO.Common.Web.FEViews.navigation" %>
<%@ Register TagPrefix="fe" Namespace="LANDETRO.Common.Web.FEViews" Assembly="BackEnd" %>
<%@ Register TagPrefix="radT" Namespace="Telerik.WebControls" Assembly="BackEnd" %>
<html>
<head>
<link rel="stylesheet" type="text/css" href="css/console.css" />
<script type="text/javascript">
function OpenURL(url) {
	parent.frames['content'].location.href = url;
}
function SelectNode(href) {
	var links = document.getElementById('TreeView').getElementsByTagName('a');
	for (var i = 0; i < links.length; i++) {
		if (links[i].getAttribute('href') == href) {
			RadTreeSelect(links[i]);
			sessionStorage.setItem('navigationNode', href);
			OpenURL(href);
			return;
		}
	}
}
function SelectSavedNode() {
	var href = sessionStorage.getItem('navigationNode');
	if (href) SelectNode(href);
}
document.addEventListener('click', function (e) {
	var a = e.target.closest ? e.target.closest('a.RadTreeNodeSelected') : null;
	if (a) sessionStorage.setItem('navigationNode', a.getAttribute('href'));
});
</script>
</head>
<body class="navigation">
<fe:ActionForm id="Form1" runat="server">
  <radT:RadTreeView id="TreeView" runat="server" ContextMenuContentFile="~/xml/menus.xml" ImagesBaseDir="~/Img/" />
</fe:ActionForm>
</body>
</html>
