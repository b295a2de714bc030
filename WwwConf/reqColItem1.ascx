<%@ Control Language="C#" %>
<%-- ItemListView selection cell without checkboxes: inputs[0] the row's selected value (0/1), inputs[1] the row index. --%>
<input type="hidden" id="hiddenRowValue" runat="server" value="0" /><input type="hidden" value="0" />
