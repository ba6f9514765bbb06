/*
 * Mirrors XML files stored in a SharePoint list into a remote document web service, and removes
 * them again when list items are deleted. ItemAdded and ItemUpdated go through
 * HandleWithImpersonation to SubmitToDBXL. That method parses the stored file and hands it to
 * SubmitListItemToDBXL, which sends it keyed by the item's UniqueId. ItemDeleting goes the same
 * way to DeleteFromDBXL, which looks the document up by that key and removes it. Per-list settings
 * come from ReceiverData; when it names an AppID, credentials are read from Secure Store under
 * elevated privileges, otherwise the service proxy uses default credentials. The static
 * SubmitListItemsToDBXL and TestSettings run a bulk resync and a settings check outside any event,
 * reporting progress through callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Norrevik.Dbxl.SharePoint.DbxlDocumentService;
using System.Xml.Serialization;
using System.Xml;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Security.Principal;
using System.Web;
using System.IO;

namespace Norrevik.Dbxl.SharePoint.EventReceivers
{
    /// <summary>
    /// Event receiver whose after-events push content to the service and whose ItemDeleting removes
    /// it; failures are traced, optionally emailed, and may cancel the event when the list's
    /// settings ask for that.
    /// </summary>
    public class DbxlItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Status text passed as the first argument to every TestStatusUpdate callback, success or
        /// failure alike.
        /// </summary>
        private const string c_TestingStatus = "Please wait...";

        /// <summary>
        /// Captured HTTP context, read only by GetStreamContent when the event carries no list
        /// item, to fetch the uploaded file from the request.
        /// </summary>
        private HttpContext m_context;

        public DbxlItemEventReceiver()
        {
            // HttpContext.Current is taken at construction; when the receiver is built outside a
            // web request this stays null.
            m_context = HttpContext.Current;
        }

        /// <summary>
        /// Only ItemAdded, ItemUpdated and ItemDeleting do work; this and the other overrides that
        /// only call the base leave the event as it is.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
            // Submission runs after the add is committed, so the item and its file exist; a
            // CancelWithError status set here reaches the user as an error message.
            HandleWithImpersonation(properties, SubmitToDBXL, SPEventReceiverType.ItemAdded);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            base.ItemUpdated(properties);
            // Updates resubmit the whole document under the same UniqueId key, so the service copy
            // is replaced rather than duplicated, as far as the key lookup governs it.
            HandleWithImpersonation(properties, SubmitToDBXL, SPEventReceiverType.ItemUpdated);
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            base.ItemDeleting(properties);
            // Deletion is handled in the before-event, while properties.ListItem still exists and
            // its UniqueId can be used as the lookup key; a CancelWithError status here stops the
            // delete.
            HandleWithImpersonation(properties, DeleteFromDBXL, SPEventReceiverType.ItemDeleting);
        }

        public override void ItemDeleted(SPItemEventProperties properties)
        {
            base.ItemDeleted(properties);
        }

        public override void ItemFileMoved(SPItemEventProperties properties)
        {
            base.ItemFileMoved(properties);
        }

        public override void ItemFileMoving(SPItemEventProperties properties)
        {
            base.ItemFileMoving(properties);
        }

        /// <summary>
        /// Matches the HandleEvent signature. It finds the service document by the item's UniqueId
        /// and removes it. A failed lookup only records a Continue message, so the delete goes
        /// ahead. A failed removal cancels only when data.CancelOnError is set, because SetStatus
        /// gates CancelWithError on it.
        /// </summary>
        public void DeleteFromDBXL(SPItemEventProperties properties, bool cancelOnError, NetworkCredential credentials, SPEventReceiverType eventReceiverType)
        {
            ReceiverData data = null;

            try
            {
                // Built inside the try so a settings failure is handled by the same catch as any
                // service failure.
                data = new ReceiverData(properties.List);

                IDbxlDocumentService service = GetDbxlDocumentService(data.ServiceBaseUrl, credentials);

                // With no list item there is no UniqueId to query, so the method only traces and
                // leaves the event unchanged.
                if (properties.ListItem == null)
                {
                    WriteTrace("Delete not supported on ItemDeleted");
                    return;
                }

                DocumentKeyDetails details;
                // The key is the GUID string that SubmitListItemToDBXL passes as the file name, so
                // both sides agree on which remote document belongs to this item.
                StatusInfo info = service.QueryDocumentWithKey(properties.ListItem.UniqueId.ToString(), out details);

                if (info.Success)
                {
                    info = service.RemoveDocument(details.DocId);

                    if (!info.Success)
                    {
                        // The lambda defers reading Errors[0] until SetStatus has decided to apply
                        // the status; if Errors is empty, the FormatMessage overload turns the
                        // exception into "Unknown error".
                        SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, () => info.Errors[0].Description);
                    }
                }
                else
                {
                    WriteEvent("Delete " + GetMessage(info), EventSeverity.Error);
                    // Continue always passes the SetStatus gate, so an item that was never
                    // submitted (lookup fails) is still deleted, with the service's code and
                    // description recorded as the event message.
                    SetStatus(data, properties, SPEventReceiverStatus.Continue, () => string.Format("{0}: {1}", info.Errors[0].Code, info.Errors[0].Description));
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are traced with the full stack, emailed, and the full
                // exception text becomes the cancel message when CancelOnError is set.
                WriteEvent("Error deleting: " + ex.ToString(), EventSeverity.Error);

                this.NotifyUsers(properties, data, ex);

                this.SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, ex.ToString());
            }
        }

        /// <summary>
        /// Emails the users listed in data.NotifyOnError about a failure in this event. It runs
        /// elevated and opens a fresh SPSite inside the delegate, so the lookups and the send use
        /// the elevated identity rather than the event's user. Nothing is sent when NotifyOnError
        /// is empty or none of its names resolve to a user.
        /// </summary>
        private void NotifyUsers(SPItemEventProperties properties, ReceiverData data, Exception ex)
        {
            if (string.IsNullOrEmpty(data.NotifyOnError))
            {
                return;
            }

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(properties.SiteId))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // The sender is the web application's configured outbound mail address,
                        // not the user who caused the event.
                        string from = site.WebApplication.OutboundMailSenderAddress;
                        string to = LookupEmailAddresses(web, data.NotifyOnError);
                        // LookupEmailAddresses returns null when no name resolved, which means
                        // there is no recipient to send to.
                        if (null == to)
                        {
                            return;
                        }

                        string subject = "Error occurred submitting to DBXL from library";

                        // Body is HTML, matching the text/html content type that SendMail sets.
                        // List and ListItem can be null during some events, so empty strings
                        // replace them. Only ex.Message is included, not the stack trace.
                        string body = string.Format("Web url: {0}<br/>Library: {1}<br/>User: {2} ({3})<br/>Item ID: {4}<br/>Item Url: {5}<br/>Exception:<br/>{6}",
                           properties.WebUrl,
                           null != properties.List ? properties.List.Title : "",
                           properties.UserDisplayName,
                           properties.UserLoginName,
                           properties.ListItemId,
                           null != properties.ListItem ? properties.ListItem.Url : "",
                           ex.Message);

                        DbxlItemEventReceiver.SendMail(web, from, to, subject, body, null, null);
                    }
                }
            });
        }

        /// <summary>
        /// Variant for bulk sync, where no event properties exist. Site ID, URLs, title and item
        /// data are copied into locals before elevation so the delegate works only with values. The
        /// user fields stay empty because no triggering user is known.
        /// </summary>
        private static void NotifyUsers(SPListItem listItem, ReceiverData data, Exception ex)
        {
            if (string.IsNullOrEmpty(data.NotifyOnError))
            {
                return;
            }

            Guid siteId = listItem.Web.Site.ID;
            string webUrl = listItem.Web.Url;
            string title = listItem.ParentList.Title;
            string userDisplayName = "";
            string userLoginName = "";
            int listItemId = listItem.ID;
            string listItemUrl = listItem.Url;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteId))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        string from = site.WebApplication.OutboundMailSenderAddress;
                        string to = LookupEmailAddresses(web, data.NotifyOnError);
                        if (null == to)
                        {
                            return;
                        }

                        string subject = "Error occurred submitting to DBXL from library";

                        string body = string.Format("Web url: {0}<br/>Library: {1}<br/>User: {2} ({3})<br/>Item ID: {4}<br/>Item Url: {5}<br/>Exception:<br/>{6}",
                           webUrl,
                           title,
                           userDisplayName,
                           userLoginName,
                           listItemId,
                           listItemUrl,
                           ex.Message);

                        SendMail(web, from, to, subject, body, null, null);
                    }
                }
            });
        }

        /// <summary>
        /// Resolves a comma-separated list of login names to one comma-separated address string.
        /// Empty entries are dropped and names are not trimmed, so "a, b" looks up " b". A name
        /// missing from web.AllUsers throws and is skipped. Example: "a,,b" with only a known gives
        /// a's email alone. With no matches it returns null rather than an empty string.
        /// </summary>
        private static string LookupEmailAddresses(SPWeb web, string users)
        {
            string[] arr = users.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            List<string> addresses = new List<string>();
            foreach (string username in arr)
            {
                try
                {
                    string email = web.AllUsers[username].Email;
                    addresses.Add(email);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            if (0 == addresses.Count)
            {
                return null;
            }

            return string.Join(",", addresses.ToArray());
        }

        /// <summary>
        /// Sends an HTML mail through SharePoint's configured outbound mail. cc and bcc headers are
        /// added only when non-empty. Any exception is swallowed, so a mail problem never changes
        /// the outcome of the event or sync that reported the error.
        /// </summary>
        public static void SendMail(SPWeb web, string from, string to, string subject, string body, string cc, string bcc)
        {
            try
            {
                StringDictionary headers = new StringDictionary();
                headers.Add("from", from);
                headers.Add("to", to);
                headers.Add("subject", subject);
                if (!string.IsNullOrEmpty(cc))
                {
                    headers.Add("cc", cc);
                }
                if (!string.IsNullOrEmpty(bcc))
                {
                    headers.Add("bcc", bcc);
                }
                headers.Add("content-type", "text/html");

                SPUtility.SendEmail(web, headers, body);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Builds a trace text from a StatusInfo. Errors are appended with no separator between
        /// them, e.g. codes 1 and 2 with descriptions x and y give "failed. 1: x2: y".
        /// </summary>
        private string GetMessage(StatusInfo info)
        {
            StringBuilder msg = new StringBuilder();
            if (info.Success)
            {
                msg.Append("succeeded");
            }
            else
            {
                msg.Append("failed. ");
                foreach (ErrorInfo error in info.Errors)
                {
                    msg.Append(error.Code + ": " + error.Description);
                }
            }
            return msg.ToString();
        }

        /// <summary>
        /// Applies the status only when the list's CancelOnError is set or the status is Continue.
        /// A CancelWithError request on a list with CancelOnError off is dropped and the event
        /// proceeds.
        /// </summary>
        private void SetStatus(ReceiverData data, SPItemEventProperties properties, SPEventReceiverStatus status, string message)
        {
            if (data.CancelOnError || status == SPEventReceiverStatus.Continue)
            {
                SetStatus(properties, status, message);
            }
        }

        /// <summary>
        /// Writes status and message together; SharePoint shows ErrorMessage to the user when the
        /// status cancels the operation.
        /// </summary>
        private static void SetStatus(SPItemEventProperties properties, SPEventReceiverStatus status, string message)
        {
            properties.Status = status;
            properties.ErrorMessage = message;
        }

        /// <summary>
        /// Lets callers pass a message that is built only if the status is actually applied.
        /// </summary>
        public delegate string FormatMessage();

        /// <summary>
        /// Same gate as the string overload, but the message is formatted lazily; any exception
        /// while formatting (such as an empty Errors array) becomes "Unknown error".
        /// </summary>
        private static void SetStatus(ReceiverData data, SPItemEventProperties properties, SPEventReceiverStatus status, FormatMessage message)
        {
            if (data.CancelOnError || status == SPEventReceiverStatus.Continue)
            {
                string msg;
                try
                {
                    msg = message();
                }
                catch
                {
                    msg = "Unknown error";
                }
                SetStatus(properties, status, msg);
            }
        }

        /// <summary>
        /// Builds the service proxy by appending a slash if needed and the fixed endpoint name: a
        /// base "host/dbxl" and "host/dbxl/" both give "host/dbxl/DbxlDocumentService.asmx". With
        /// null credentials the proxy authenticates as the current process or thread identity;
        /// otherwise the Secure Store account is used.
        /// </summary>
        protected static IDbxlDocumentService GetDbxlDocumentService(string serviceUrl, NetworkCredential credentials)
        {
            IDbxlDocumentService service = new IDbxlDocumentService();
            if (!serviceUrl.EndsWith("/"))
            {
                serviceUrl += "/";
            }
            serviceUrl += "DbxlDocumentService.asmx";

            service.Url = serviceUrl;
            if (credentials != null)
            {
                service.UseDefaultCredentials = false;
                service.Credentials = credentials;
            }
            else
            {
                service.UseDefaultCredentials = true;
            }
            // Calls that take longer than this throw, which the callers' catch blocks turn into
            // notification and, when configured, cancellation.
            service.Timeout = 60 * 1000; // Message has a 60 second timeout
            return service;
        }

        /// <summary>
        /// Returns the item's XML content as a read-only XPathDocument. With no list item, it reads
        /// the single file posted in the current request and throws when zero or several files are
        /// attached. Otherwise it reads the stored file. When the stored file has zero length by
        /// both lookups, it returns null.
        /// </summary>
        protected XPathDocument GetStreamContent(SPItemEventProperties properties)
        {
            SPListItem item = null;

            if (null == properties.ListItem)
            {
                //get the name of the uploded doc from request
                string fileName = Path.GetFileName(properties.BeforeUrl);

                HttpFileCollection uploadFiles = m_context.Request.Files;

                if (uploadFiles.Count > 1)
                {
                    throw new InvalidOperationException("Multiple files attached to Request object");
                }

                if (uploadFiles.Count == 0)
                {
                    throw new InvalidOperationException("File not attached to Request object");
                }

                HttpPostedFile package = uploadFiles[0];

                Stream stream = package.InputStream;
                stream.Position = 0;
                byte[] buffer = new byte[package.ContentLength];
                stream.Read(buffer, 0, package.ContentLength);

                // Rewinds to the start so the XML reader parses the whole upload from its first
                // byte.
                stream.Position = 0;
                XPathDocument doc = new XPathDocument(stream);
                return doc;
            }
            else
            {
                item = properties.ListItem;

                using (SPWeb web = properties.OpenWeb())
                {
                    // The file is fetched by UniqueId first; the length check below retries by
                    // URL.
                    SPFile file = web.GetFile(item.File.UniqueId);

                    //Regression: 6245. This seems to be fixed in WSS 3.0 Cumulative Update #7 so the call returns an empty stream in WSS $ CU 7.
                    if (file.Length == 0)
                    {
                        file = web.GetFile(item.File.Url);
                    }

                    // Zero length after both lookups means there is nothing to parse; SubmitToDBXL
                    // treats the null as empty content and skips submission.
                    if (file.Length == 0)
                    {
                        return null;
                    }

                    Stream stream = file.OpenBinaryStream();
                    try
                    {
                        // XPathDocument loads the whole stream in its constructor, so disposing
                        // the stream in the finally block does not affect the returned document.
                        XPathDocument doc = new XPathDocument(stream);
                        return doc;
                    }
                    finally
                    {
                        if (null != stream)
                        {
                            stream.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Settings are usable only with both a service base URL and a document type name; other
        /// fields are optional.
        /// </summary>
        private bool IsValidData(ReceiverData data)
        {
            if (null == data)
            {
                return false;
            }

            if (string.IsNullOrEmpty(data.ServiceBaseUrl))
            {
                return false;
            }

            if (string.IsNullOrEmpty(data.DocTypeName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches the HandleEvent signature. Content is read first, so an empty file ends the call
        /// before settings are checked. Disabled or invalid settings return silently and leave the
        /// event untouched. A null list item throws; the exception reaches the catch in
        /// HandleWithImpersonation, which traces, emails and cancels when CancelOnError is set.
        /// </summary>
        protected void SubmitToDBXL(SPItemEventProperties properties, bool cancelOnError, NetworkCredential credentials, SPEventReceiverType eventReceiverType)
        {
            XPathDocument doc = GetStreamContent(properties);

            if (doc == null)
            {
                WriteTrace(properties, "Empty content");
                return;
            }

            ReceiverData data = new ReceiverData(properties.List);

            if (!data.Enabled)
            {
                return;
            }

            if (!IsValidData(data))
            {
                WriteEvent("Invalid receiver data", EventSeverity.Error);
                return;
            }

            if (properties.ListItem == null)
            {
                throw new ApplicationException("Null ListItem");
            }

            // The same static path is used by bulk sync, which passes null properties and reads
            // title and author from the item instead.
            SubmitListItemToDBXL(properties, properties.ListItem, cancelOnError, credentials, eventReceiverType, data, doc);
        }

        /// <summary>
        /// Submits one item keyed by its UniqueId. The properties argument is null during bulk
        /// sync. In that case title and author come from the item's stored properties, and no
        /// status is set on the failure paths.
        /// </summary>
        public static void SubmitListItemToDBXL(SPItemEventProperties properties, SPListItem listItem, bool cancelOnError, NetworkCredential credentials, SPEventReceiverType eventReceiverType, ReceiverData data, XPathDocument doc)
        {
            bool success = false;

            string title = null;
            string author = null;
            string description = null;
            // Null in bulk sync, so the submission then carries no acting user.
            string loginName = (null != properties) ? properties.UserLoginName : null;
            // The item's UniqueId string is the service key, shared with DeleteFromDBXL and the
            // removal branch below.
            string fileName = listItem.UniqueId.ToString();

            IDbxlDocumentService service = GetDbxlDocumentService(data.ServiceBaseUrl, credentials);

            XPathNavigator nav = doc.CreateNavigator();
            XmlNamespaceManager nsmgr = GetXmlNamespaceManager(nav);

            StatusInfo info = null;

            // ConditionalSubmit is an XPath expression evaluated against the document. Only a null
            // or boolean false result blocks submission; numbers, strings and node-sets, even 0 or
            // empty, let it proceed. When blocked, any copy already stored under this key is
            // removed and the method returns without submitting.
            if (!string.IsNullOrEmpty(data.ConditionalSubmit))
            {
                object doSubmit = nav.Evaluate(data.ConditionalSubmit, nsmgr);

                if (null == doSubmit || ((doSubmit is bool) && (((bool)doSubmit) == false)))
                {
                    DocumentKeyDetails details;
                    // If the lookup fails there is no stored copy to remove, and the method still
                    // returns without submitting.
                    info = service.QueryDocumentWithKey(listItem.UniqueId.ToString(), out details);
                    if (info.Success)
                    {
                        info = service.RemoveDocument(details.DocId);

                        if (!info.Success && null != properties)
                        {
                            // A failed removal here never cancels the item change. It only records
                            // a message on the event.
                            SetStatus(data, properties, SPEventReceiverStatus.Continue, () => info.Errors[0].Description);
                        }
                    }
                    return;
                }
            }

            // Checked on the original document; a match forces an editable copy below so the
            // instruction can be removed before sending.
            XPathNavigator pi = GetPi(nav, "NorrevikDBXL");

            XmlDocument tempDoc = null;

            // With no NameXPath, the title comes from the vti_title property: the incoming
            // AfterProperties during an event, the stored properties in bulk sync. A trailing
            // ".xml" is cut case-insensitively, so "Report.XML" becomes "Report". A missing
            // property throws inside the try, leaving title null and only tracing.
            if (string.IsNullOrEmpty(data.NameXPath))
            {
                try
                {
                    if (properties != null)
                    {
                        title = properties.AfterProperties["vti_title"].ToString();
                    }
                    else
                    {
                        title = listItem.Properties["vti_title"].ToString();
                    }
                    if (title.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        title = title.Substring(0, title.Length - 4);
                    }
                }
                catch (Exception ex)
                {
                    WriteTrace("Error process name: " + ex.Message);
                }
            }
            else
            {
                // With an XPath, the title is the first matching node's text, or "" when nothing
                // matches.
                title = GetValue(nav, data.NameXPath, nsmgr);
            }
            // Author follows the same rule as the title, from vti_author or AuthorXPath, without
            // any suffix trimming.
            if (string.IsNullOrEmpty(data.AuthorXPath))
            {
                try
                {
                    if (properties != null)
                    {
                        author = properties.AfterProperties["vti_author"].ToString();
                    }
                    else
                    {
                        author = listItem.Properties["vti_author"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    WriteTrace("Error process author: " + ex.Message);
                }
            }
            else
            {
                author = GetValue(nav, data.AuthorXPath, nsmgr);
            }
            if (string.IsNullOrEmpty(data.DescXPath))
            {
                // Default description, e.g. item ID 12 gives "<UniqueId>: 12#; <item url>".
                description = fileName + ": " + listItem.ID + "#; " + listItem.Url;
            }
            else
            {
                description = GetValue(nav, data.DescXPath, nsmgr);
            }

            // The document's own NorrevikDBXL processing instruction is removed from a copy before
            // submission, because XPathDocument is read-only. The service is then presumably free
            // to add its own.
            if (null != pi)
            {
                // Copies the document into an editable XmlDocument sharing the same name table,
                // since DeleteSelf is not supported on XPathDocument navigators.
                tempDoc = new XmlDocument(nav.NameTable);
                tempDoc.LoadXml(nav.OuterXml);
                nav = tempDoc.CreateNavigator();
                WriteTrace("Removing old NorrevikDBXL processing-instruction");
                RemovePI(nav, "NorrevikDBXL");
                // A fresh navigator at the document root makes OuterXml below serialise the whole
                // edited document.
                nav = tempDoc.CreateNavigator();
            }

            int docId;

            WriteTrace("Calling SubmitDocumentWithKeyAsUser");

            string url;
            // Submits the XML text with the acting user (null in bulk sync), document type,
            // UniqueId key, the server's local time in 24-hour "yyyy-MM-dd HH:mm:ss" form, and the
            // title, author and description gathered above.
            info = service.SubmitDocumentWithKeyAsUser(
                loginName,
                nav.OuterXml,
                data.DocTypeName,
                fileName,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                title,
                author,
                description,
                out docId,
                out url);

            success = info.Success;

            // Success sets no status. On failure the first error is traced, or "Unknown error"
            // when none is given. Cancelling needs both cancelOnError here and data.CancelOnError
            // inside SetStatus. Bulk sync passes cancelOnError false, so SetStatus is never
            // reached with null properties.
            if (!success)
            {
                WriteTrace("SubmitDocumentWithKeyAsUser returned failure status\r\n" + (info.Errors.Length > 0 ?
                    string.Format("DBXL Error: {0}, {1}", info.Errors[0].Code, info.Errors[0].Description) : "Unknown error"));

                if (cancelOnError)
                {
                    WriteTrace("Cancelling");
                    SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, () => string.Format("DBXL Error: {0}, {1}", info.Errors[0].Code, info.Errors[0].Description));
                }
            }
        }

        /// <summary>
        /// Deletes the first top-level processing instruction with the given name; the navigator
        /// must come from an editable document such as XmlDocument.
        /// </summary>
        private static void RemovePI(XPathNavigator dom, string name)
        {
            XPathNavigator node = GetPi(dom, name);
            if (null != node)
            {
                node.DeleteSelf();
            }
        }

        /// <summary>
        /// Finds a processing instruction that is a direct child of the document root, compared by
        /// name. The name passed by callers has no double quotes, so the replacement leaves it
        /// unchanged.
        /// </summary>
        private static XPathNavigator GetPi(XPathNavigator dom, string name)
        {
            name = name.Replace("\"", "&quot;");
            XPathNavigator node = dom.SelectSingleNode(string.Format("/processing-instruction()[name() = \"{0}\"]", name));
            return node;
        }

        /// <summary>
        /// Progress callback for bulk sync, invoked after every item with the running totals and
        /// that item's error or null.
        /// </summary>
        public delegate void SyncStatusUpdate(int totalCount, int updatedCount, int errorCount, string lastErrorMsg);

        /// <summary>
        /// Per-item worker signature used when Secure Store credentials must be resolved before
        /// submitting.
        /// </summary>
        public delegate void ListItemHandler(SPListItem listItem, NetworkCredential credentials, ReceiverData data);

        /// <summary>
        /// Resubmits every item of a list. A null data is replaced by the list's own settings.
        /// Items go directly with default credentials when no AppID is set, otherwise through
        /// Secure Store. An item counts as updated whenever no exception escapes, which includes
        /// items skipped for empty files. Example: 10 items where the 3rd throws gives callbacks
        /// (10,2,1,msg) after it and (10,3,1,null) after the 4th.
        /// </summary>
        public static void SubmitListItemsToDBXL(SPContext context, SPList list, ReceiverData data, SyncStatusUpdate updateStatus)
        {
            if (null == data)
            {
                data = new ReceiverData(list);
            }

            SPListItemCollection items = list.Items;
            int updateCount = 0;
            int errorCount = 0;
            int totalCount = items.Count;
            string lastError = null;

            foreach (SPListItem item in list.Items)
            {
                // Cleared per item so each callback reports only the current item's failure.
                lastError = null;
                try
                {
                    if (string.IsNullOrEmpty(data.AppID))
                    {
                        SubmitListItemsToDBXL(item, null, data);
                    }
                    else
                    {
                        // Secure Store lookup failures are emailed inside this call and not
                        // rethrown, so such items are still counted as updated.
                        HandleWithImpersonation(context, item, SubmitListItemsToDBXL, data);
                    }
                    updateCount++;
                }
                catch (Exception ex)
                {
                    // One failing item does not stop the loop; its message is traced and kept for
                    // the next callback.
                    errorCount++;

                    string errMsg = string.Format("Error shredding SharePoint document {0} '{1}': {2}", item.ID, item.Name, ex.Message);
                    lastError = errMsg;

                    DbxlItemEventReceiver.WriteTrace(errMsg);
                }

                if (null != updateStatus)
                {
                    updateStatus(totalCount, updateCount, errorCount, lastError);
                }
            }
        }

        /// <summary>
        /// Submits one stored file without event properties. Zero-length files are skipped
        /// silently. cancelOnError is false because there is no event to cancel.
        /// </summary>
        private static void SubmitListItemsToDBXL(SPListItem listItem, NetworkCredential credentials, ReceiverData data)
        {
            SPFile file = listItem.File;
            if (file.Length == 0)
            {
                return;
            }

            Stream stream = listItem.File.OpenBinaryStream();
            try
            {
                XPathDocument xpathDoc = new XPathDocument(stream);

                DbxlItemEventReceiver.SubmitListItemToDBXL(null, listItem, false, credentials, SPEventReceiverType.FieldUpdated, data, xpathDoc);
            }
            finally
            {
                if (null != stream)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Registers every namespace declared anywhere in the document so that configured XPath
        /// settings can use the document's own prefixes. When one prefix is bound to different URIs
        /// in different elements, the first binding found is kept.
        /// </summary>
        private static XmlNamespaceManager GetXmlNamespaceManager(XPathNavigator nav)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nav.NameTable);
            XPathNodeIterator namespaces = nav.Select("//namespace::*");
            if (null != namespaces)
            {
                while (namespaces.MoveNext())
                {
                    if (!nsmgr.HasNamespace(namespaces.Current.Name))
                    {
                        nsmgr.AddNamespace(namespaces.Current.Name, namespaces.Current.Value);
                    }
                }
            }
            return nsmgr;
        }

        /// <summary>
        /// Works on a clone so the caller's navigator keeps its position. It scans processing
        /// instructions at the document root and returns the first one with the given name, or
        /// null.
        /// </summary>
        public static XPathNavigator GetDbxlPIFromNavigator(XPathNavigator navigator)
        {
            XPathNavigator nav = navigator.Clone();
            nav.MoveToRoot();

            XPathNodeIterator iter = nav.SelectChildren(XPathNodeType.ProcessingInstruction);
            foreach (XPathNavigator node in iter)
            {
                if (node.Name == "NorrevikDBXL")
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Traces which list and item the event concerns before its handler runs.
        /// </summary>
        private void WriteTrace(SPItemEventProperties properties)
        {
            string msg = "Norrevik.Dbxl.SharePoint EventReceiver: List '{0}' {1}";
            string traceMsg = string.Format(msg, properties.ListTitle, properties.ListItemId);

            WriteTrace(traceMsg);
        }

        /// <summary>
        /// Same prefix as above with a caller message appended, e.g. list "Forms", item 7, "Empty
        /// content".
        /// </summary>
        private void WriteTrace(SPItemEventProperties properties, string traceMsg)
        {
            string msg = "Norrevik.Dbxl.SharePoint EventReceiver: List '{0}' {1} {2}";
            string trace = string.Format(msg, properties.ListTitle, properties.ListItemId, traceMsg);

            WriteTrace(trace);
        }

        /// <summary>
        /// All messages in this class go to the SharePoint diagnostic log with the same event ID,
        /// the default category and Medium severity.
        /// </summary>
        private static void WriteTrace(string msg)
        {
            SPDiagnosticsService.Local.WriteTrace((uint)DiagnosticsService.ErrorSavingToDbxlEventID, DiagnosticsService.Area.Categories[DiagnosticsService.DefaultCategory], TraceSeverity.Medium, msg);
        }

        /// <summary>
        /// Event messages are written to the same diagnostic trace as WriteTrace.
        /// </summary>
        private static void WriteEvent(string msg, EventSeverity severity)
        {
            WriteTrace(msg);
        }

        /// <summary>
        /// Signature shared by SubmitToDBXL and DeleteFromDBXL, so HandleWithImpersonation can run
        /// either with resolved credentials.
        /// </summary>
        public delegate void HandleEvent(SPItemEventProperties properties, bool cancelOnError, NetworkCredential credentials, SPEventReceiverType eventReceiverType);

        /// <summary>
        /// Checks settings against the live service by asking for the configured document type's
        /// summary. Every outcome is reported through updateStatus, which must be non-null here,
        /// with c_TestingStatus as the status and a null error meaning success. Blank URL or type
        /// name fails before any call. A WebException reports its inner message when there is one;
        /// other exceptions report only the type name.
        /// </summary>
        private static bool TestSettings(SPList list, ReceiverData data, NetworkCredential credentials, TestStatusUpdate updateStatus)
        {
            bool success = false;
            string testingStatus = DbxlItemEventReceiver.c_TestingStatus;

            if (string.IsNullOrEmpty(data.ServiceBaseUrl))
            {
                updateStatus(testingStatus, "DBXL URL cannot be blank");
                return false;
            }

            if (string.IsNullOrEmpty(data.DocTypeName))
            {
                updateStatus(testingStatus, "DocumentType Name cannot be blank");
                return false;
            }

            try
            {
                IDbxlDocumentService service = GetDbxlDocumentService(data.ServiceBaseUrl, credentials);

                DocumentTypeSummaryInfo docTypeSummary;
                StatusInfo info = service.GetDocumentTypeSummary(data.DocTypeName, out docTypeSummary);

                if (!info.Success)
                {
                    // The service may fail with no error entries, in which case a fixed "not
                    // found" text is shown.
                    if (info.Errors.Length > 0)
                    {
                        updateStatus(testingStatus, info.Errors[0].Description);
                    }
                    else
                    {
                        updateStatus(testingStatus, "Document Type not found");
                    }
                    return false;
                }

                success = info.Success;

                if (!success)
                {
                    updateStatus(testingStatus, string.Format("DBXL Error: {0}, {1}", info.Errors[0].Code, info.Errors[0].Description));
                    return false;
                }
            }
            catch (WebException wex)
            {
                updateStatus(testingStatus, "WebException: " + (null != wex.InnerException ? wex.InnerException.Message : wex.Message));
                return false;
            }
            catch (Exception ex)
            {
                updateStatus(testingStatus, "Exception: " + ex.GetType().Name);
                return false;
            }
            updateStatus(testingStatus, null);

            return true;
        }

        public delegate void TestStatusUpdate(string statusMsg, string errorMsg);

        /// <summary>
        /// Entry point for the settings test: with no AppID it tests using default credentials,
        /// otherwise with Secure Store credentials. Anything that escapes is reported through
        /// updateStatus when it is present, and the result is false.
        /// </summary>
        internal static bool TestSettings(SPList list, ReceiverData data, TestStatusUpdate updateStatus)
        {
            try
            {
                if (string.IsNullOrEmpty(data.AppID))
                {
                    return TestSettings(list, data, null, updateStatus);
                }
                else
                {
                    return TestSettingsWithImpersonation(list, data, updateStatus);
                }
            }
            catch (Exception ex)
            {
                if (null != updateStatus)
                {
                    updateStatus(DbxlItemEventReceiver.c_TestingStatus, ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Resolves the AppID's Secure Store credentials under elevated privileges and runs the
        /// settings test with them. The result travels out of the delegate through returnValue.
        /// Known Secure Store failures report a message and leave it false. Other exceptions are
        /// traced and rethrown to the caller's catch.
        /// </summary>
        private static bool TestSettingsWithImpersonation(SPList list, ReceiverData data, TestStatusUpdate updateStatus)
        {
            bool returnValue = false;
            Guid siteId = list.ParentWeb.Site.ID;
            Guid listId = list.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteId))
                {
                    Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider settingsProvider =
                        SecureStoreProviderFactory.Create();
                    if (settingsProvider == null)
                    {
                        updateStatus(DbxlItemEventReceiver.c_TestingStatus, "Error creating secure store provider");
                        return;
                    }
                    ISecureStoreServiceContext context = (settingsProvider as ISecureStoreServiceContext);
                    // The provider must be bound to this site's service context before
                    // GetCredentials can find the target application.
                    context.Context = SPServiceContext.GetContext(site);

                    try
                    {
                        NetworkCredential credentials = null;
                        using (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialCollection credentialCollection = settingsProvider.GetCredentials(data.AppID))
                        {
                            System.Security.SecureString userName = null;
                            System.Security.SecureString password = null;

                            // Username-type and password-type fields are collected; if several of
                            // one kind exist, the last one wins, and other field types are
                            // ignored.
                            foreach (Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreCredential cred in credentialCollection)
                            {
                                switch (cred.CredentialType)
                                {
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.WindowsUserName:
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.UserName:
                                        userName = cred.Credential;
                                        break;
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.WindowsPassword:
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.Password:
                                        password = cred.Credential;
                                        break;
                                }
                            }

                            string domain = null;
                            string userString = SecureStringHelper.ToClrString(userName);
                            // Splits a "DOMAIN\account" login: "DOM\acct" gives domain "DOM" and
                            // user "acct". A leading backslash (index 0) or no backslash leaves
                            // the whole string as the user name with no domain.
                            if (userString.IndexOf("\\") > 0)
                            {
                                domain = userString.Substring(0, userString.IndexOf("\\"));
                                userString = userString.Substring(userString.IndexOf("\\") + 1);
                            }

                            credentials = new System.Net.NetworkCredential(userString, SecureStringHelper.ToClrString(password), domain);
                        }

                        // The test runs inside the elevated block and the using scope, while the
                        // site and provider context are still open.
                        returnValue = TestSettings(list, data, credentials, updateStatus);
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialsNotFoundException)
                    {
                        // case 8107 - Display Credentials not found in Secure Store
                        updateStatus(DbxlItemEventReceiver.c_TestingStatus, string.Format(@"Credentials for Target application '{0}' not found.", data.AppID));
                    }
                    catch (Microsoft.Office.SecureStoreService.Server.SecureStoreServiceTargetApplicationNotFoundException)
                    {
                        // case 8107 - Display Credentials not found in Secure Store
                        updateStatus(DbxlItemEventReceiver.c_TestingStatus, string.Format(@"Target application '{0}' not found.", data.AppID));
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreTargetApplicationNotFoundException)
                    {
                        // case 8107 - Display Credentials not found in Secure Store
                        updateStatus(DbxlItemEventReceiver.c_TestingStatus, string.Format(@"Target application '{0}' not found.", data.AppID));
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreException ex)
                    {
                        updateStatus(DbxlItemEventReceiver.c_TestingStatus, string.Format("Error occurred.  {0}", ex.Message));
                    }
                    catch (Exception ex)
                    {
                        WriteEvent("Unhandled error\r\n" + ex.ToString(), EventSeverity.Error);
                        throw;
                    }
                }
            });

            return returnValue;
        }

        /// <summary>
        /// Common wrapper for the event handlers. It reads the list settings, stops when they are
        /// disabled, and runs the handler directly or with Secure Store credentials. Anything
        /// thrown, including exceptions rethrown by the impersonated overload, is traced, emailed,
        /// and turned into a cancel with ex.Message when CancelOnError is set.
        /// </summary>
        private void HandleWithImpersonation(SPItemEventProperties properties, HandleEvent eventHandler, SPEventReceiverType eventReceiverType)
        {
            ReceiverData data = null;
            try
            {
                data = new ReceiverData(properties.List);

                if (!data.Enabled)
                {
                    return;
                }

                this.WriteTrace(properties);

                if (string.IsNullOrEmpty(data.AppID))
                {
                    eventHandler(properties, data.CancelOnError, null, eventReceiverType);
                }
                else
                {
                    HandleWithImpersonation(properties, eventHandler, data, eventReceiverType);
                }
            }
            catch (Exception ex)
            {
                WriteEvent("Error: " + ex.ToString(), EventSeverity.Error);

                this.NotifyUsers(properties, data, ex);

                this.SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, ex.Message);
            }
        }

        /// <summary>
        /// Runs the handler with credentials from the AppID's Secure Store entry. The site is
        /// opened inside the elevated block with the originating user's token, so the Secure Store
        /// context is built for that user. Known Secure Store failures are traced, emailed and
        /// cancel the event when configured. Other exceptions are rethrown to the calling overload.
        /// </summary>
        private void HandleWithImpersonation(SPItemEventProperties properties, HandleEvent eventHandler, ReceiverData data, SPEventReceiverType eventReceiverType)
        {
            if (!data.Enabled)
            {
                return;
            }

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(properties.SiteId, properties.OriginatingUserToken))
                {
                    Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider settingsProvider =
                        SecureStoreProviderFactory.Create();
                    if (settingsProvider == null)
                    {
                        return;
                    }
                    ISecureStoreServiceContext context = (settingsProvider as ISecureStoreServiceContext);
                    context.Context = SPServiceContext.GetContext(site);

                    try
                    {
                        NetworkCredential credentials = null;
                        using (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialCollection credentialCollection = settingsProvider.GetCredentials(data.AppID))
                        {
                            System.Security.SecureString userName = null;
                            System.Security.SecureString password = null;

                            foreach (Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreCredential cred in credentialCollection)
                            {
                                switch (cred.CredentialType)
                                {
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.WindowsUserName:
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.UserName:
                                        userName = cred.Credential;
                                        break;
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.WindowsPassword:
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.Password:
                                        password = cred.Credential;
                                        break;
                                }
                            }

                            string domain = null;
                            string userString = SecureStringHelper.ToClrString(userName);
                            if (userString.IndexOf("\\") > 0)
                            {
                                domain = userString.Substring(0, userString.IndexOf("\\"));
                                userString = userString.Substring(userString.IndexOf("\\") + 1);
                            }

                            credentials = new System.Net.NetworkCredential(userString, SecureStringHelper.ToClrString(password), domain);
                        }

                        // The handler runs inside the using and elevated scopes, so the service
                        // call happens while elevation is in effect.
                        eventHandler.Invoke(properties, data.CancelOnError, credentials, eventReceiverType);
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialsNotFoundException ex)
                    {
                        WriteTrace(ex.ToString());
                        this.NotifyUsers(properties, data, ex);
                        SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, () => string.Format(@"Credentials for Target application '{0}' not found.", data.AppID));
                    }
                    catch (Microsoft.Office.SecureStoreService.Server.SecureStoreServiceTargetApplicationNotFoundException ex)
                    {
                        WriteTrace(ex.ToString());
                        this.NotifyUsers(properties, data, ex);
                        SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, () => string.Format(@"Target application '{0}' not found.", data.AppID));
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreTargetApplicationNotFoundException ex)
                    {
                        WriteTrace(ex.ToString());
                        this.NotifyUsers(properties, data, ex);
                        SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, () => string.Format(@"Target application '{0}' not found.", data.AppID));
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreException ex)
                    {
                        WriteTrace(ex.ToString());
                        this.NotifyUsers(properties, data, ex);
                        this.SetStatus(data, properties, SPEventReceiverStatus.CancelWithError, string.Format("Error occurred.  {0}", ex.Message));
                    }
                    catch (Exception ex)
                    {
                        WriteEvent("Unhandled error\r\n" + ex.ToString(), EventSeverity.Error);
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Bulk-sync counterpart of the overload above. It uses the current user's token when a
        /// context and user exist, otherwise the token stays null. Known Secure Store failures are
        /// traced and emailed but not rethrown, so the sync loop counts the item as updated. Other
        /// exceptions are rethrown and counted as errors.
        /// </summary>
        private static void HandleWithImpersonation(SPContext context, SPListItem listItem, ListItemHandler listItemHandler, ReceiverData data)
        {
            if (!data.Enabled)
            {
                return;
            }

            Guid siteId = listItem.Web.Site.ID;
            SPUserToken userToken = null;

            if ((null != context) && (null != context.Web.CurrentUser))
            {
                userToken = context.Web.CurrentUser.UserToken;
            }

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteId, userToken))
                {
                    Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreProvider settingsProvider =
                        SecureStoreProviderFactory.Create();
                    if (null == settingsProvider)
                    {
                        return;
                    }
                    ISecureStoreServiceContext ssContext = (settingsProvider as ISecureStoreServiceContext);
                    ssContext.Context = SPServiceContext.GetContext(site);

                    try
                    {
                        NetworkCredential credentials = null;
                        using (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialCollection credentialCollection = settingsProvider.GetCredentials(data.AppID))
                        {
                            System.Security.SecureString userName = null;
                            System.Security.SecureString password = null;

                            foreach (Microsoft.BusinessData.Infrastructure.SecureStore.ISecureStoreCredential cred in credentialCollection)
                            {
                                switch (cred.CredentialType)
                                {
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.WindowsUserName:
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.UserName:
                                        userName = cred.Credential;
                                        break;
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.WindowsPassword:
                                    case Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialType.Password:
                                        password = cred.Credential;
                                        break;
                                }
                            }

                            string domain = null;
                            string userString = SecureStringHelper.ToClrString(userName);
                            if (userString.IndexOf("\\") > 0)
                            {
                                domain = userString.Substring(0, userString.IndexOf("\\"));
                                userString = userString.Substring(userString.IndexOf("\\") + 1);
                            }

                            credentials = new System.Net.NetworkCredential(userString, SecureStringHelper.ToClrString(password), domain);
                        }

                        listItemHandler(listItem, credentials, data);
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreCredentialsNotFoundException ex)
                    {
                        WriteTrace(ex.ToString());
                        NotifyUsers(listItem, data, ex);
                    }
                    catch (Microsoft.Office.SecureStoreService.Server.SecureStoreServiceTargetApplicationNotFoundException ex)
                    {
                        WriteTrace(ex.ToString());
                        NotifyUsers(listItem, data, ex);
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreTargetApplicationNotFoundException ex)
                    {
                        WriteTrace(ex.ToString());
                        NotifyUsers(listItem, data, ex);
                    }
                    catch (Microsoft.BusinessData.Infrastructure.SecureStore.SecureStoreException ex)
                    {
                        WriteTrace(ex.ToString());
                        NotifyUsers(listItem, data, ex);
                    }
                    catch (Exception ex)
                    {
                        WriteEvent("Unhandled error\r\n" + ex.ToString(), EventSeverity.Error);
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Returns the string value of the first node matching the XPath, resolving prefixes
        /// through nsmgr; an empty XPath or no match gives "" rather than null.
        /// </summary>
        private static string GetValue(XPathNavigator doc, string xpath, XmlNamespaceManager nsmgr)
        {
            if (string.IsNullOrEmpty(xpath))
            {
                return "";
            }

            XPathNavigator node = doc.SelectSingleNode(xpath, nsmgr);
            if (null != node)
            {
                return node.Value;
            }
            return "";
        }
    }
}
