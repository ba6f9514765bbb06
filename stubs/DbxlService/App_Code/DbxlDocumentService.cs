// Stand-in for the DBXL document service, which can't be had here: a small working replacement
// with the four operations the receiver calls. Documents are kept by key in App_Data/documents.xml
// (id, key, type, title, author, description, user, caller, date and the XML), so a person or a
// test can read what was stored. The known document types come from web.config.
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;

[WebService(Namespace = DbxlDocumentService.Namespace)]
[WebServiceBinding(Name = "DbxlDocumentServiceSoap", Namespace = DbxlDocumentService.Namespace)]
public class DbxlDocumentService : WebService
{
    public const string Namespace = "urn:norrevik:dbxl:document-service";

    private static readonly object s_lock = new object();

    [WebMethod]
    [SoapDocumentMethod(Namespace + "/SubmitDocumentWithKeyAsUser")]
    public StatusInfo SubmitDocumentWithKeyAsUser(string loginName, string xml, string docTypeName, string key, string date, string title, string author, string description, out int docId, out string url)
    {
        docId = 0;
        url = null;
        if (!IsKnownType(docTypeName))
        {
            return StatusInfo.Failure(1, "Document type '" + docTypeName + "' not found");
        }
        try
        {
            XDocument.Parse(xml);
        }
        catch (XmlException ex)
        {
            return StatusInfo.Failure(2, "Malformed XML: " + ex.Message);
        }
        lock (s_lock)
        {
            XDocument store = Load();
            XElement document = FindByKey(store, key);
            if (null == document)
            {
                docId = (int)store.Root.Attribute("lastId") + 1;
                store.Root.SetAttributeValue("lastId", docId);
                document = new XElement("Document", new XAttribute("id", docId), new XAttribute("key", key));
                store.Root.Add(document);
            }
            docId = (int)document.Attribute("id");
            document.SetAttributeValue("type", docTypeName);
            document.SetAttributeValue("title", title);
            document.SetAttributeValue("author", author);
            document.SetAttributeValue("description", description);
            document.SetAttributeValue("user", loginName);
            document.SetAttributeValue("caller", User.Identity.IsAuthenticated ? User.Identity.Name : "");
            document.SetAttributeValue("date", date);
            document.Value = xml;
            Save(store);
        }
        url = Context.Request.Url.GetLeftPart(UriPartial.Path) + "?docId=" + docId;
        return new StatusInfo { Success = true, Errors = new ErrorInfo[0] };
    }

    [WebMethod]
    [SoapDocumentMethod(Namespace + "/QueryDocumentWithKey")]
    public StatusInfo QueryDocumentWithKey(string key, out DocumentKeyDetails details)
    {
        details = null;
        lock (s_lock)
        {
            XElement document = FindByKey(Load(), key);
            if (null == document)
            {
                return StatusInfo.Failure(3, "No document with key '" + key + "'");
            }
            details = new DocumentKeyDetails { DocId = (int)document.Attribute("id") };
        }
        return new StatusInfo { Success = true, Errors = new ErrorInfo[0] };
    }

    [WebMethod]
    [SoapDocumentMethod(Namespace + "/RemoveDocument")]
    public StatusInfo RemoveDocument(int docId)
    {
        lock (s_lock)
        {
            XDocument store = Load();
            XElement document = store.Root.Elements("Document").FirstOrDefault(d => (int)d.Attribute("id") == docId);
            if (null == document)
            {
                return StatusInfo.Failure(4, "No document with id " + docId);
            }
            document.Remove();
            Save(store);
        }
        return new StatusInfo { Success = true, Errors = new ErrorInfo[0] };
    }

    [WebMethod]
    [SoapDocumentMethod(Namespace + "/GetDocumentTypeSummary")]
    public StatusInfo GetDocumentTypeSummary(string docTypeName, out DocumentTypeSummaryInfo summary)
    {
        summary = null;
        if (!IsKnownType(docTypeName))
        {
            return StatusInfo.Failure(1, "Document type '" + docTypeName + "' not found");
        }
        lock (s_lock)
        {
            summary = new DocumentTypeSummaryInfo
            {
                Name = docTypeName,
                DocumentCount = Load().Root.Elements("Document").Count(d => (string)d.Attribute("type") == docTypeName),
            };
        }
        return new StatusInfo { Success = true, Errors = new ErrorInfo[0] };
    }

    private static bool IsKnownType(string docTypeName)
    {
        return ConfigurationManager.AppSettings["DocumentTypes"].Split(',').Any(t => t.Trim() == docTypeName);
    }

    private static XElement FindByKey(XDocument store, string key)
    {
        return store.Root.Elements("Document").FirstOrDefault(d => (string)d.Attribute("key") == key);
    }

    private static string StorePath
    {
        get { return HttpRuntime.AppDomainAppPath + "App_Data/documents.xml"; }
    }

    private static XDocument Load()
    {
        return System.IO.File.Exists(StorePath) ? XDocument.Load(StorePath) : new XDocument(new XElement("Documents", new XAttribute("lastId", 0)));
    }

    private static void Save(XDocument store)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath));
        store.Save(StorePath);
    }
}

public class StatusInfo
{
    public bool Success;
    public ErrorInfo[] Errors;

    internal static StatusInfo Failure(int code, string description)
    {
        return new StatusInfo { Success = false, Errors = new ErrorInfo[] { new ErrorInfo { Code = code, Description = description } } };
    }
}

public class ErrorInfo
{
    public int Code;
    public string Description;
}

public class DocumentKeyDetails
{
    public int DocId;
}

public class DocumentTypeSummaryInfo
{
    public string Name;
    public int DocumentCount;
}
