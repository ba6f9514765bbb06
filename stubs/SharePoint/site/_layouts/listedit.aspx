<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- List settings page of the stand-in SharePoint site: the list's title and its custom actions. --%>
<% SPList list = SPContext.Current.List; %>
<html>
<head><title>List Settings</title></head>
<body>
<h1>List Settings: <%= HttpUtility.HtmlEncode(list.Title) %></h1>
<h2>General Settings</h2>
<ul>
<% foreach (var action in StandInSite.ListEditActions(list)) { %>
  <li><a href="<%= HttpUtility.HtmlAttributeEncode(action.Value) %>"><%= HttpUtility.HtmlEncode(action.Key) %></a></li>
<% } %>
</ul>
<p><a href="/">Home</a></p>
</body>
</html>
