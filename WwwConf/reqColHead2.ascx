<%@ Control Language="C#" %>
<%-- ItemListView selection column header, single selection: a hidden box, so that row 0's box is not taken for select-all. --%>
<input type="checkbox" id="chkAll" runat="server" style="visibility:hidden" />
