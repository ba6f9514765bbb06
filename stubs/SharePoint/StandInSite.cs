// Stand-in for the SharePoint host: loads the one site from the <sharePoint> section of the
// site's web.config, binds receivers and custom actions from the project's Elements.xml, raises
// item events, and serves PUT and DELETE of library files over HTTP. Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public static class StandInSite
    {
        private static readonly object s_lock = new object();
        private static SPWeb s_web;
        private static XElement s_config;
        private static List<XElement> s_elements;

        private static string AppPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        internal static XElement Config { get { Load(); return s_config; } }

        public static SPWeb Web { get { Load(); return s_web; } }

        private static void Load()
        {
            lock (s_lock)
            {
                if (null != s_web)
                {
                    return;
                }
                s_config = XDocument.Load(Path.Combine(AppPath, "web.config")).Root.Element("sharePoint");
                s_elements = XDocument.Load(Path.Combine(AppPath, "Elements.xml")).Root.Elements().ToList();
                SPWeb web = new SPWeb();
                web.Site = new SPSite((Guid)s_config.Attribute("siteId"), web);
                HttpContext context = HttpContext.Current;
                web.Url = (null != context) ? context.Request.Url.GetLeftPart(UriPartial.Authority) : "";
                foreach (XElement user in s_config.Elements("user"))
                {
                    web.AllUsers.Add(new SPUser((string)user.Attribute("login"), (string)user.Attribute("name"), (string)user.Attribute("email")));
                }
                foreach (XElement library in s_config.Elements("library"))
                {
                    SPList list = new SPList(web, (Guid)library.Attribute("id"), (string)library.Attribute("title"));
                    foreach (XElement property in library.Elements("property"))
                    {
                        list.RootFolder.Properties[(string)property.Attribute("key")] = (string)property.Attribute("value");
                    }
                    web.Lists.Add(list);
                }
                s_web = web;
            }
        }

        private static IEnumerable<XElement> Elements(string name)
        {
            Load();
            return s_elements.Where(e => e.Name.LocalName == name);
        }

        private static string Child(XElement element, string name)
        {
            XElement child = element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return (null != child) ? child.Value.Trim() : null;
        }

        /// <summary>
        /// Runs the receivers bound to the event, as SharePoint does for synchronous events.
        /// Returns false when one of them cancelled.
        /// </summary>
        internal static bool RaiseEvent(string eventType, SPItemEventProperties properties)
        {
            foreach (XElement receiver in Elements("Receivers").SelectMany(r => r.Elements()).Where(r => Child(r, "Type") == eventType))
            {
                Type type = Assembly.Load(Child(receiver, "Assembly")).GetType(Child(receiver, "Class"), true);
                SPItemEventReceiver instance = (SPItemEventReceiver)Activator.CreateInstance(type);
                typeof(SPItemEventReceiver).GetMethod(eventType).Invoke(instance, new object[] { properties });
                if (properties.Status != SPEventReceiverStatus.Continue)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The title and URL of each custom action shown on the list settings page.</summary>
        public static IEnumerable<KeyValuePair<string, string>> ListEditActions(SPList list)
        {
            return Elements("CustomAction")
                .Where(a => (string)a.Attribute("Location") == "Microsoft.SharePoint.ListEdit")
                .Select(a => new KeyValuePair<string, string>((string)a.Attribute("Title"),
                    "/" + ((string)a.Elements().First(e => e.Name.LocalName == "UrlAction").Attribute("Url"))
                        .Replace("{ListId}", list.ID.ToString("B"))));
        }

        /// <summary>The full path of a folder that the site's configuration names relative to the site.</summary>
        internal static string SitePath(string relative)
        {
            return Path.Combine(AppPath, relative);
        }
    }

    /// <summary>
    /// PUT /{library}/{file} adds or replaces the file, DELETE removes it, as a client uploading
    /// to SharePoint would. A receiver's cancel comes back as 409 with its message.
    /// </summary>
    public class StandInFileHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string[] parts = context.Request.Path.Trim('/').Split('/');
            SPList list = StandInSite.Web.Lists.FirstOrDefault(l => string.Equals(l.Title, parts[0], StringComparison.OrdinalIgnoreCase));
            if (null == list || parts.Length != 2)
            {
                context.Response.StatusCode = 404;
                return;
            }
            string name = HttpUtility.UrlDecode(parts[1]);
            SPUser user = StandInSite.Web.CurrentUser;
            string error;
            bool added = false;
            if (context.Request.HttpMethod == "DELETE")
            {
                try
                {
                    error = list.DeleteFile(name, user);
                }
                catch (FileNotFoundException)
                {
                    context.Response.StatusCode = 404;
                    return;
                }
            }
            else
            {
                MemoryStream content = new MemoryStream();
                context.Request.InputStream.CopyTo(content);
                error = list.PutFile(name, content.ToArray(), user, out added);
            }
            context.Response.StatusCode = (null != error) ? 409 : added ? 201 : 200;
            context.Response.ContentType = "text/plain";
            context.Response.Write((error ?? "OK") + "\n");
        }
    }
}
