<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Home page of the stand-in SharePoint site: its libraries, their files and list settings. --%>
<html>
<head><title>Stand-in SharePoint site</title></head>
<body>
<h1>Libraries</h1>
<ul>
<% foreach (SPList list in StandInSite.Web.Lists) { %>
  <li><b><%= HttpUtility.HtmlEncode(list.Title) %></b>
    (<a href="/_layouts/listedit.aspx?List=<%= list.ID.ToString("B") %>">List settings</a>)
    <ul>
    <% foreach (SPListItem item in list.Items) { %><li><%= HttpUtility.HtmlEncode(item.Name) %></li><% } %>
    </ul>
  </li>
<% } %>
</ul>
<p>Put a file with <code>curl -T file.xml http://host/Library/file.xml</code>; remove it with <code>curl -X DELETE</code>.</p>
</body>
</html>
