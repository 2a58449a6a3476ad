<%@ Page Language="C#" Inherits="Site.Login" %>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
  <form id="form" runat="server">
    <asp:Label ID="Message" runat="server" />
    <asp:TextBox ID="UserName" runat="server" />
    <asp:CheckBox ID="Remember" runat="server" Text="Remember me" />
    <asp:Button ID="SignIn" runat="server" Text="Sign in" OnClick="SignIn_Click" />
  </form>
</body>
</html>
