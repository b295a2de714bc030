<%@ Control Language="C#" %>
<%-- ItemListView selection column header, multiple selection: the select-all box (the first checkbox of the grid). --%>
<input type="checkbox" id="chkAll" onclick="selectAll('chkAll')" />
