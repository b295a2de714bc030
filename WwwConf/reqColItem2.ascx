<%@ Control Language="C#" %>
<%-- ItemListView selection cell with checkboxes: inputs[0] the row's selected value (0/1), inputs[1] the row index, inputs[2] the box (its id starts with the grid's). --%>
<input type="hidden" id="hiddenRowValue" runat="server" value="0" /><input type="hidden" value="0" /><input type="checkbox" id="chkRow" runat="server" onclick="rowSelected(this)" />
