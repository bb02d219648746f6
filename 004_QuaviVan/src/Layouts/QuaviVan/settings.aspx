<%@ Page Language="C#" Inherits="Microsoft.SharePoint.WebControls.LayoutsPageBase" %>
<%@ Register TagPrefix="QuaviVan" TagName="Config" Src="~/_controltemplates/15/QuaviVan/ucConfig.ascx" %>
<!DOCTYPE html>
<html>
<head>
    <title>Lorlevo Document Preview - Settings</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>Lorlevo Document Preview settings</h2>
        <QuaviVan:Config ID="ucConfig1" runat="server" />
    </form>
</body>
</html>
