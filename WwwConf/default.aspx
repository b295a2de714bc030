<%@ Page Language="C#" AutoEventWireup="false" Inherits="LANDETRO.Common.Web.FEViews._default" %>
<%@ Register TagPrefix="loc" Namespace="LANDETRO.Common.Web.Localization" Assembly="BackEnd" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD HTML 4.01 Frameset//EN" "http://www.w3.org/TR/html4/frameset.dtd">
<html>
<head>
<loc:StringsProvider id="StringsProvider1" runat="server" />
<title><%= StringsProvider1.GetString("title") %></title>
</head>
<frameset rows="40,*">
  <frame name="top" src="top.aspx" scrolling="no" noresize="noresize" />
  <frameset cols="240,*">
    <frame name="navigation" src="navigation.aspx" />
    <frame name="content" src="example.aspx" />
  </frameset>
</frameset>
</html>
