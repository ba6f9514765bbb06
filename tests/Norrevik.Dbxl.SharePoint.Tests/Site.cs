using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrevik.Dbxl.SharePoint.Tests
{
    /// <summary>
    /// The running stand-in site and document service that ./run.sh test starts, used as a person
    /// would: the settings page's form, PUT and DELETE of files, and the files they leave behind.
    /// </summary>
    internal static class Site
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080";
        public static readonly string ServiceUrl = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8081";
        public static readonly string RunDir = Environment.GetEnvironmentVariable("RUN_DIR") ?? Path.GetFullPath("../../../../../run");
        public const string UnreachableUrl = "http://127.0.0.1:9/";

        public class Response
        {
            public int Status;
            public string Location;
            public string Body;
        }

        public static Response Send(string method, string url, byte[] body = null, string contentType = null, string referer = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : Url + url);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Referer = referer;
            if (null != body)
            {
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (null != ex.Response)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return new Response { Status = (int)response.StatusCode, Location = response.Headers["Location"], Body = reader.ReadToEnd() };
            }
        }

        public static Response Put(string library, string name, string xml)
        {
            return Send("PUT", "/" + library + "/" + name, Encoding.UTF8.GetBytes(xml), "text/xml");
        }

        public static Response Delete(string library, string name)
        {
            return Send("DELETE", "/" + library + "/" + name);
        }

        /// <summary>The list id, as the home page links it to the list settings.</summary>
        public static string ListId(string library)
        {
            return Regex.Match(Send("GET", "/").Body, "<b>" + library + @"</b>\s*\(<a href=""/_layouts/listedit.aspx\?List=(\{[^}]+\})").Groups[1].Value;
        }

        public static string SettingsPage(string library)
        {
            return "/_layouts/Norrevik/DbxlConfig/DbxlListSettings.aspx?List=" + HttpUtility.UrlEncode(ListId(library));
        }

        public static string Field(string page, string name)
        {
            string input = Regex.Match(page, "<input[^>]* name=\"" + name + "\"[^>]*>").Value;
            return HttpUtility.HtmlDecode(Regex.Match(input, "value=\"([^\"]*)\"").Groups[1].Value);
        }

        /// <summary>
        /// Opens the settings page, fills in the form (every field; a null value leaves it as it
        /// is shown) and clicks the button.
        /// </summary>
        public static Response PostSettings(string library, string button, string url = null, string docType = "Invoice", bool enabled = true,
            string condition = "", string nameXPath = "", string authorXPath = "", string descXPath = "", string appId = "", string notify = "")
        {
            string page = SettingsPage(library);
            string html = Send("GET", page).Body;
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "__VIEWSTATE", Field(html, "__VIEWSTATE") },
                { "__EVENTVALIDATION", Field(html, "__EVENTVALIDATION") },
                { "DBXLUrl", url ?? ServiceUrl },
                { "DbxlDocTypeName", docType },
                { "DbxlSubmitCondition", condition },
                { "NameXpath", nameXPath },
                { "AuthorXpath", authorXPath },
                { "DescXpath", descXPath },
                { "SecureStoreApplicationID", appId },
                { "NotificationEmails", notify },
                { button, "x" },
            };
            if (enabled)
            {
                form.Add("enableDBXLSubmit", "on");
            }
            string body = string.Join("&", form.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value)));
            return Send("POST", page, Encoding.UTF8.GetBytes(body), "application/x-www-form-urlencoded", Url + page);
        }

        public static XElement[] Documents()
        {
            string path = Path.Combine(RunDir, "service/App_Data/documents.xml");
            return File.Exists(path) ? XDocument.Load(path).Root.Elements("Document").ToArray() : new XElement[0];
        }

        public static XElement Document(string title)
        {
            return Documents().SingleOrDefault(d => (string)d.Attribute("title") == title);
        }

        public static string[] Mails()
        {
            string folder = Path.Combine(RunDir, "site/App_Data/mail");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public static string TraceLog()
        {
            using (FileStream stream = new FileStream(Path.Combine(RunDir, "site.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static string NewName()
        {
            return "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
