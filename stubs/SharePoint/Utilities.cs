// Stand-in for Microsoft.SharePoint.Utilities: mail through System.Net.Mail into the site's pickup
// folder, redirects and encoding. Not the real product.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mail;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        UseSource = 1,
        RelativeToLayoutsPage = 2,
    }

    public static class SPUtility
    {
        /// <summary>
        /// Here a failed send throws and the result is always true; SharePoint's SendEmail reports
        /// failure by returning false.
        /// </summary>
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            using (MailMessage message = new MailMessage())
            {
                message.From = new MailAddress(messageHeaders["from"]);
                message.To.Add(messageHeaders["to"]);
                if (!string.IsNullOrEmpty(messageHeaders["cc"]))
                {
                    message.CC.Add(messageHeaders["cc"]);
                }
                if (!string.IsNullOrEmpty(messageHeaders["bcc"]))
                {
                    message.Bcc.Add(messageHeaders["bcc"]);
                }
                message.Subject = messageHeaders["subject"];
                message.Body = messageBody;
                message.IsBodyHtml = messageHeaders["content-type"] == "text/html";
                string folder = StandInSite.SitePath((string)StandInSite.Config.Attribute("mailPickupFolder"));
                Directory.CreateDirectory(folder);
                SmtpClient client = new SmtpClient
                {
                    DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                    PickupDirectoryLocation = folder,
                };
                client.Send(message);
            }
            return true;
        }

        /// <summary>
        /// A Source query value wins when UseSource is set; a URL relative to the layouts folder
        /// is put under /_layouts/.
        /// </summary>
        internal static string GetRedirectUrl(string url, SPRedirectFlags flags, HttpContext context)
        {
            string source = context.Request.QueryString["Source"];
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(source))
            {
                return source;
            }
            if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0)
            {
                return "/_layouts/" + url;
            }
            return url;
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(GetRedirectUrl(url, flags, context), true);
            return true;
        }
    }

    public static class SPEncode
    {
        public static string UrlEncode(string value) { return HttpUtility.UrlEncode(value); }
        public static string HtmlEncode(string value) { return HttpUtility.HtmlEncode(value); }
        public static string ScriptEncode(string value) { return HttpUtility.JavaScriptStringEncode(value); }
    }
}
