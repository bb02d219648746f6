<%@ Control Language="C#" AutoEventWireup="true" Inherits="QuaviVan.ControlTemplates.QuaviVan.ucConfig" %>
<asp:Label ID="lblTopLevel" runat="server" Visible="false" Text="The settings are kept on the top-level site. Please open this page there." />
<table id="tblMain" runat="server">
    <tr>
        <td colspan="2"><asp:ValidationSummary ID="ValidationSummary1" runat="server" /></td>
    </tr>
    <tr>
        <td>Image size (pixels)</td>
        <td>
            <asp:TextBox ID="tbSize" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="tbSize" Text="*" ErrorMessage="Image size is required." />
            <asp:CustomValidator ID="CustomValidator1" runat="server" ControlToValidate="tbSize" OnServerValidate="CustomValidator1_ServerValidate" Text="*" ErrorMessage="Image size must be a whole number from 400 to 1200." />
        </td>
    </tr>
    <tr>
        <td>Image quality</td>
        <td>
            <asp:TextBox ID="tbQuality" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="tbQuality" Text="*" ErrorMessage="Image quality is required." />
            <asp:CustomValidator ID="CustomValidator2" runat="server" ControlToValidate="tbQuality" OnServerValidate="CustomValidator2_ServerValidate" Text="*" ErrorMessage="Image quality must be a whole number from 1 to 100." />
        </td>
    </tr>
    <tr>
        <td>Pages to be shown</td>
        <td>
            <asp:TextBox ID="tbPagesCount" runat="server" />
            <asp:CustomValidator ID="CustomValidator3" runat="server" ControlToValidate="tbPagesCount" OnServerValidate="CustomValidator3_ServerValidate" Text="*" ErrorMessage="Pages to be shown must be a whole number." />
        </td>
    </tr>
    <tr>
        <td>Stickers</td>
        <td><asp:CheckBox ID="cbStickers" runat="server" Checked="true" Text="Enable stickers" /></td>
    </tr>
    <tr>
        <td>Server URL prefix</td>
        <td><asp:TextBox ID="tbURLPrefix" runat="server" /></td>
    </tr>
    <tr>
        <td colspan="2">File formats</td>
    </tr>
    <tr>
        <td id="tdFormats" runat="server" colspan="2"></td>
    </tr>
    <tr>
        <td colspan="2"><asp:CheckBox ID="cbSelectedFormatsOnly" runat="server" Text="Preview the selected formats only" /></td>
    </tr>
    <tr>
        <td colspan="2">
            <asp:Button ID="bSave" runat="server" Text="Save" OnClick="bSave_Click" />
            <asp:Label ID="lblSuccess" runat="server" Text="The settings were saved." />
        </td>
    </tr>
    <tr>
        <td colspan="2">Version <asp:Label ID="lblVersion" runat="server" /></td>
    </tr>
</table>
