<%@ Page Language="C#" Inherits="Norrevik.Dbxl.SharePoint.Layouts.Norrevik.DbxlConfig.DbxlListSettings, Norrevik.Dbxl.SharePoint" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>DBXL settings</title></head>
<body>
<form id="DbxlSettingsForm" runat="server">
<h1>DBXL settings</h1>
<table>
  <tr><td>DBXL URL</td><td><SharePoint:InputFormTextBox ID="DBXLUrl" runat="server" Columns="60" /></td></tr>
  <tr><td>Document type name</td><td><SharePoint:InputFormTextBox ID="DbxlDocTypeName" runat="server" Columns="60" /></td></tr>
  <tr><td>Submit condition (XPath)</td><td><SharePoint:InputFormTextBox ID="DbxlSubmitCondition" runat="server" Columns="60" /></td></tr>
  <tr><td>Name XPath</td><td><SharePoint:InputFormTextBox ID="NameXpath" runat="server" Columns="60" /></td></tr>
  <tr><td>Author XPath</td><td><SharePoint:InputFormTextBox ID="AuthorXpath" runat="server" Columns="60" /></td></tr>
  <tr><td>Description XPath</td><td><SharePoint:InputFormTextBox ID="DescXpath" runat="server" Columns="60" /></td></tr>
  <tr><td>Secure Store application ID</td><td><SharePoint:InputFormTextBox ID="SecureStoreApplicationID" runat="server" Columns="60" /></td></tr>
  <tr><td>Notify on error (logins, comma-separated)</td><td><SharePoint:PeopleEditor ID="NotificationEmails" runat="server" Columns="60" /></td></tr>
  <tr><td>Submit to DBXL</td><td><SharePoint:InputFormCheckBox ID="enableDBXLSubmit" runat="server" Text="Enabled" /></td></tr>
</table>
<p>
  <asp:Button ID="BtnSynchronize" runat="server" Text="Synchronize" />
  <asp:Button ID="BtnTest" runat="server" Text="Test settings" />
  <asp:Button ID="BtnSave" runat="server" Text="Save" />
  <asp:Button ID="BtnCancel" runat="server" Text="Cancel" />
</p>
<p><asp:Label ID="DbxlEventReceiverVersion" runat="server" /></p>
</form>
</body>
</html>
