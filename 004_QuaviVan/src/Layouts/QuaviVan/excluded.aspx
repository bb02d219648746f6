<%@ Page Language="C#" AutoEventWireup="true" Inherits="QuaviVan.Layouts.QuaviVan.excluded" %>
<%@ Register TagPrefix="QuaviVan" TagName="ExcludedLibraries" Src="~/_controltemplates/15/QuaviVan/ucExcludedLibraries.ascx" %>
<!DOCTYPE html>
<html>
<head>
    <title>Lorlevo Document Preview - Excluded libraries</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>Libraries excluded from the preview</h2>
        <QuaviVan:ExcludedLibraries ID="ucExcludedLibraries1" runat="server" />
    </form>
</body>
</html>
