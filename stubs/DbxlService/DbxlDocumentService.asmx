<%@ WebService Language="C#" Class="DbxlDocumentService" %>
