<%@ Page Language="C#" Inherits="Site.Default" %>
<!DOCTYPE html>
<html>
<head><title>People</title></head>
<body>
  <form id="form" runat="server">
    <p><asp:Label ID="Welcome" runat="server" />, postbacks on this page: <asp:Label ID="Visits" runat="server" /></p>
    <p><asp:Label ID="Message" runat="server" /></p>
    <asp:DropDownList ID="Colors" runat="server" />
    <asp:Button ID="Greet" runat="server" Text="Greet" OnClick="Greet_Click" />
    <asp:Button ID="Clear" runat="server" Text="Clear" OnClick="Clear_Click" />
    <asp:GridView ID="People" runat="server" AllowSorting="true" AllowPaging="true" PageSize="3"
      OnSorting="People_Sorting" OnPageIndexChanging="People_PageIndexChanging" OnDataBinding="People_DataBinding" />
    <p>
      <asp:Button ID="DownloadBytes" runat="server" Text="Download bytes" OnClick="DownloadBytes_Click" />
      <asp:Button ID="DownloadStream" runat="server" Text="Download a stream" OnClick="DownloadStream_Click" />
      <asp:Button ID="DownloadFile" runat="server" Text="Download a file" OnClick="DownloadFile_Click" />
    </p>
    <p>
      <asp:Button ID="SignOut" runat="server" Text="Sign out" OnClick="SignOut_Click" />
      <asp:Button ID="SignInAgain" runat="server" Text="Sign in again" OnClick="SignInAgain_Click" />
    </p>
  </form>
</body>
</html>
