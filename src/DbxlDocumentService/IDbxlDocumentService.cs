/*
 * Calls the four operations of a SOAP document service through SoapHttpClientProtocol.Invoke and
 * unpacks each reply. Every method sends its in-parameters as one wrapped, literal request
 * element. The reply comes back as an object array in which index 0 is the StatusInfo and the
 * later indexes are the out values, in the order they are declared. The plain classes below are
 * the payloads the XmlSerializer reads from those replies. Their type namespace is the service's,
 * so it and the method attributes must agree with the server.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Norrevik.Dbxl.SharePoint.DbxlDocumentService
{
    /// <summary>
    /// Client of the document service (DbxlDocumentService.asmx), written in the form of a web
    /// reference proxy. Url is set by the caller.
    /// </summary>
    [WebServiceBinding(Name = "DbxlDocumentServiceSoap", Namespace = IDbxlDocumentService.Namespace)]
    public class IDbxlDocumentService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used as the element namespace and, with "/" and the operation name appended, as each
        /// SOAPAction, e.g. Namespace + "/RemoveDocument".
        /// </summary>
        public const string Namespace = "urn:norrevik:dbxl:document-service";

        [SoapDocumentMethod(Namespace + "/SubmitDocumentWithKeyAsUser", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public StatusInfo SubmitDocumentWithKeyAsUser(string loginName, string xml, string docTypeName, string key, string date, string title, string author, string description, out int docId, out string url)
        {
            // Only the in-parameters are sent, in the order of the operation's parameters; the out
            // parameters docId and url are not part of the request.
            object[] results = Invoke("SubmitDocumentWithKeyAsUser", new object[] { loginName, xml, docTypeName, key, date, title, author, description });
            // The out values follow the status in declared order, so index 1 is docId and index 2
            // is url.
            docId = (int)results[1];
            url = (string)results[2];
            return (StatusInfo)results[0];
        }

        [SoapDocumentMethod(Namespace + "/QueryDocumentWithKey", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public StatusInfo QueryDocumentWithKey(string key, out DocumentKeyDetails details)
        {
            object[] results = Invoke("QueryDocumentWithKey", new object[] { key });
            details = (DocumentKeyDetails)results[1];
            return (StatusInfo)results[0];
        }

        [SoapDocumentMethod(Namespace + "/RemoveDocument", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public StatusInfo RemoveDocument(int docId)
        {
            // This operation has no out values, so only element 0 of the reply is read.
            return (StatusInfo)Invoke("RemoveDocument", new object[] { docId })[0];
        }

        [SoapDocumentMethod(Namespace + "/GetDocumentTypeSummary", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public StatusInfo GetDocumentTypeSummary(string docTypeName, out DocumentTypeSummaryInfo summary)
        {
            object[] results = Invoke("GetDocumentTypeSummary", new object[] { docTypeName });
            summary = (DocumentTypeSummaryInfo)results[1];
            return (StatusInfo)results[0];
        }
    }

    [XmlType(Namespace = IDbxlDocumentService.Namespace)]
    public class StatusInfo
    {
        public bool Success;
        public ErrorInfo[] Errors;
    }

    [XmlType(Namespace = IDbxlDocumentService.Namespace)]
    public class ErrorInfo
    {
        public int Code;
        public string Description;
    }

    [XmlType(Namespace = IDbxlDocumentService.Namespace)]
    public class DocumentKeyDetails
    {
        public int DocId;
    }

    /// <summary>
    /// Declares no fields, so the serializer keeps nothing from inside the summary element of a
    /// reply.
    /// </summary>
    [XmlType(Namespace = IDbxlDocumentService.Namespace)]
    public class DocumentTypeSummaryInfo
    {
    }
}
