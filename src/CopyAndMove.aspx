<%@ Page Language="C#" AutoEventWireup="true" Inherits="SELVILIN.SharePoint2010.DocumentService.CopyAndMove" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Copy and Move</title>
    <script type="text/javascript">
        function jAlert(message, title, callback) {
            alert(message);
            if (callback && window.frameElement) callback();
        }
        function jAlertError(message) {
            alert(message);
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Selected items</h3>
        <asp:GridView ID="gvfiles" runat="server" AutoGenerateColumns="false" ShowHeader="false">
            <Columns>
                <asp:ImageField DataImageUrlField="Icon" />
                <asp:BoundField DataField="Title" />
            </Columns>
        </asp:GridView>
        <h3>Destination</h3>
        <asp:TextBox ID="txtUrl" runat="server" Width="400" />
        <asp:Button ID="btnLoad" runat="server" Text="Load" OnClick="btnLoad_Click" />
        <div>
            <asp:ImageButton ID="btnUpFolder" runat="server" ImageUrl="images/folder.png" AlternateText="Up" ToolTip="Up" Width="16" Height="16" BorderWidth="1" OnClick="btnUpFolder_Click" />
            <asp:Label ID="lblPath" runat="server" />
        </div>
        <asp:GridView ID="gridFolder" runat="server" AutoGenerateColumns="false" ShowHeader="false" DataKeyNames="ListGuid"
            OnRowCommand="gridFolder_RowCommand" OnRowDataBound="gridFolder_RowDataBound">
            <Columns>
                <asp:ButtonField CommandName="Expand" Text="Open" />
                <asp:ImageField DataImageUrlField="Icon" />
                <asp:BoundField DataField="Title" />
                <asp:TemplateField>
                    <ItemTemplate>
                        <asp:Label ID="lblUrl" runat="server" Text='<%# Eval("Url") %>' Visible="false" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:Button ID="btnCopy" runat="server" Text="Copy" OnClick="btnCopy_Click" />
        <asp:Button ID="btnMove" runat="server" Text="Move" OnClick="btnMove_Click" />
        <div id="divLoading" runat="server" style="display:none">Working...</div>
        <div id="divLogTitle" runat="server" visible="false">Log</div>
        <div id="divLogs" runat="server" visible="false"></div>
    </form>
</body>
</html>
