<%@ Control Language="C#" AutoEventWireup="true" Inherits="QuaviVan.ControlTemplates.QuaviVan.ucExcludedLibraries" %>
<table>
    <tr>
        <td>Web</td>
        <td><asp:DropDownList ID="cbWebs" runat="server" AutoPostBack="true" OnSelectedIndexChanged="cbWebs_SelectedIndexChanged" /></td>
    </tr>
    <tr>
        <td>Library</td>
        <td><asp:DropDownList ID="cbLists" runat="server" /></td>
    </tr>
    <tr>
        <td></td>
        <td><asp:Button ID="btnAdd" runat="server" Text="Exclude" OnClick="btnAdd_Click" /></td>
    </tr>
</table>
<asp:GridView ID="GridView1" runat="server" OnRowDataBound="GridView1_RowDataBound" />
<input type="hidden" id="tbSelected" runat="server" />
<asp:Button ID="Button1" runat="server" Text="Delete" OnClick="Button1_Click" />
<script type="text/javascript">
    // The chosen radio's item id goes to tbSelected for the Delete button.
    document.addEventListener('click', function (e) {
        if (e.target.name == 'rbExcluded')
            document.getElementById('<%= tbSelected.ClientID %>').value = e.target.getAttribute('itemid');
    });
</script>
