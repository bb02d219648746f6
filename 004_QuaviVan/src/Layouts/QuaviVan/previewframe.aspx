<%@ Page Language="C#" AutoEventWireup="true" Inherits="QuaviVan.Layouts.QuaviVan.previewframe" %>
<!DOCTYPE html>
<html>
<head>
    <title>Lorlevo Document Preview</title>
    <style type="text/css">
        #previewDiv { position: relative; min-height: 40px; }
        .previewbox { display: inline-block; min-width: 256px; min-height: 256px; border: 1px solid #ccc; }
        .sticker { position: absolute; background: #fff5a8; border: 1px solid #c8b850; padding: 4px; }
    </style>
</head>
<body>
    <form id="form1" runat="server">
        <div id="divDocName" runat="server" style="display: none"><div id="divInnerDocName" runat="server"></div></div>
        <div id="previewDiv" runat="server" class="previewbox"><img id="previewImage" runat="server" alt="" /></div>
        <div id="stickerBar">
            <%= captionAddSticker %>: <input type="text" id="stickerText" />
            <asp:Button ID="btnCreateNote" runat="server" Text="OK" OnClientClick="return addSticker();" />
            <asp:Button ID="btnDeleteNote" runat="server" Text="Delete" style="display: none" />
        </div>
        <input type="hidden" id="tbPages" runat="server" />
        <input type="hidden" id="tbCurrentPage" runat="server" />
        <input type="hidden" id="tbImageURL" runat="server" />
        <input type="hidden" id="tbNote" runat="server" />
        <input type="hidden" id="tbNoteAuthor" runat="server" />
        <input type="hidden" id="tbCurrentUser" runat="server" />
        <input type="hidden" id="tbEditable" runat="server" />
        <input type="hidden" id="tbError" runat="server" />
        <input type="hidden" id="tbLang" runat="server" />
    </form>
    <script type="text/javascript">
        // tbNote holds the stickers (id^left^top^author^text, separated by |, the text with %, ^
        // and | as %25, %5E and %7C); on a postback it carries the new sticker, or the id of the
        // one to delete.
        var tbNote = document.getElementById('<%= tbNote.ClientID %>');
        var bEditable = document.getElementById('<%= tbEditable.ClientID %>').value == '1';

        function addSticker() {
            tbNote.value = 'ntNew^10^10^' + document.getElementById('<%= tbCurrentUser.ClientID %>').value + '^' + document.getElementById('stickerText').value.replace(/%/g, '%25').replace(/\^/g, '%5E').replace(/\|/g, '%7C');
            return true;
        }

        if (!bEditable)
            document.getElementById('stickerBar').style.display = 'none';
        if (tbNote.value != '') {
            tbNote.value.split('|').forEach(function (sNote) {
                var parts = sNote.split('^');
                var div = document.createElement('div');
                div.className = 'sticker';
                div.style.left = parts[1] + 'px';
                div.style.top = parts[2] + 'px';
                div.textContent = parts[4].replace(/%7C/g, '|').replace(/%5E/g, '^').replace(/%25/g, '%') + ' (' + parts[3] + ') ';
                if (bEditable) {
                    var btn = document.createElement('button');
                    btn.type = 'button';
                    btn.textContent = 'x';
                    btn.onclick = function () {
                        tbNote.value = parts[0];
                        document.getElementById('<%= btnDeleteNote.ClientID %>').click();
                    };
                    div.appendChild(btn);
                }
                document.getElementById('<%= previewDiv.ClientID %>').appendChild(div);
            });
        }
    </script>
</body>
</html>
