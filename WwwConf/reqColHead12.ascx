<%@ Control Language="C#" %>
<%-- ItemListView selection column header, multiple selection: the select-all box (the grid's first checkbox; its id starts with the grid's). --%>
<input type="checkbox" id="chkAll" runat="server" />
