// Stand-in for the SharePoint object model (Microsoft.SharePoint): a plain in-memory site, web,
// libraries, items and files so that the project's receiver and page run without SharePoint.
// Not the real product; only the members the project calls, plus what the stand-in site needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPSite : IDisposable
    {
        private readonly SPWeb m_web;

        internal SPSite(Guid id, SPWeb web)
        {
            ID = id;
            m_web = web;
            WebApplication = new Administration.SPWebApplication();
        }

        public SPSite(Guid id) : this(id, (SPUserToken)null) { }

        /// <summary>
        /// This stub ignores the user token, so the site is the same shared one whoever opens it;
        /// SharePoint opens the site with that user's identity and permissions.
        /// </summary>
        public SPSite(Guid id, SPUserToken userToken)
        {
            SPSite site = StandInSite.Web.Site;
            if (site.ID != id)
            {
                throw new FileNotFoundException("No site with id " + id);
            }
            ID = id;
            m_web = site.m_web;
            WebApplication = site.WebApplication;
        }

        public Guid ID { get; private set; }
        public Administration.SPWebApplication WebApplication { get; private set; }
        /// <summary>
        /// Every call here returns the one shared web, while SharePoint builds a new SPWeb on each
        /// call that the caller has to dispose; the Dispose methods in this stub do nothing.
        /// </summary>
        public SPWeb OpenWeb() { return m_web; }
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb() { Lists = new List<SPList>(); AllUsers = new SPUserCollection(); }

        public SPSite Site { get; internal set; }
        public string Url { get; internal set; }
        public IList<SPList> Lists { get; private set; }
        public SPUserCollection AllUsers { get; private set; }

        /// <summary>The acting user: the site's first user, as the stand-in has no sign-in.</summary>
        public SPUser CurrentUser { get { return AllUsers.First; } }

        private IEnumerable<SPFile> Files
        {
            get { return Lists.SelectMany(l => l.Items.Cast<SPListItem>()).Select(i => i.File); }
        }

        public SPFile GetFile(Guid uniqueId)
        {
            return Files.First(f => f.UniqueId == uniqueId);
        }

        public SPFile GetFile(string url)
        {
            // A URL that matches no file throws InvalidOperationException from First in this stub,
            // whereas SharePoint returns an SPFile whose Exists is false.
            return Files.First(f => string.Equals(f.Url, url.TrimStart('/'), StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose() { }
    }

    /// <summary>The stand-in has no accounts to act as, so a token carries nothing.</summary>
    public class SPUserToken
    {
        internal SPUserToken() { }
    }

    public class SPUser
    {
        internal SPUser(string loginName, string name, string email)
        {
            LoginName = loginName;
            Name = name;
            Email = email;
            UserToken = new SPUserToken();
        }

        public string LoginName { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public SPUserToken UserToken { get; private set; }
    }

    public class SPUserCollection
    {
        private readonly List<SPUser> m_users = new List<SPUser>();

        internal void Add(SPUser user) { m_users.Add(user); }
        internal SPUser First { get { return m_users.FirstOrDefault(); } }

        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = m_users.FirstOrDefault(u => string.Equals(u.LoginName, loginName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (null == user)
                {
                    throw new SPException("User cannot be found: " + loginName);
                }
                return user;
            }
        }
    }

    public class SPFolder
    {
        internal SPFolder() { Properties = new Hashtable(); }

        public Hashtable Properties { get; private set; }

        /// <summary>The property bag is kept in memory, so there is nothing more to store.</summary>
        public void Update() { }
    }

    public class SPFile
    {
        internal byte[] Content = new byte[0];

        internal SPFile(string url) { Url = url; UniqueId = Guid.NewGuid(); }

        public Guid UniqueId { get; private set; }
        public string Url { get; private set; }
        public long Length { get { return Content.Length; } }
        public Stream OpenBinaryStream() { return new MemoryStream(Content, false); }
    }

    public class SPListItem
    {
        internal SPListItem(SPList list, int id, string name, SPUser author)
        {
            ParentList = list;
            ID = id;
            Name = name;
            UniqueId = Guid.NewGuid();
            File = new SPFile(Url);
            Properties = new Hashtable { { "vti_title", name }, { "vti_author", author.LoginName } };
        }

        public SPList ParentList { get; private set; }
        public int ID { get; private set; }
        public Guid UniqueId { get; private set; }
        public string Name { get; private set; }
        public string Url { get { return ParentList.Title + "/" + Name; } }
        public SPFile File { get; private set; }
        public SPWeb Web { get { return ParentList.ParentWeb; } }
        public Hashtable Properties { get; private set; }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPListItem[] m_items;

        internal SPListItemCollection(IEnumerable<SPListItem> items) { m_items = items.ToArray(); }

        public int Count { get { return m_items.Length; } }
        public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
    }

    public class SPList
    {
        internal readonly List<SPListItem> ItemList = new List<SPListItem>();
        private int m_lastItemId;

        internal SPList(SPWeb web, Guid id, string title)
        {
            ParentWeb = web;
            ID = id;
            Title = title;
            RootFolder = new SPFolder();
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPListItemCollection Items { get { lock (ItemList) return new SPListItemCollection(ItemList); } }

        /// <summary>
        /// Adds or replaces a file as an upload does, raising the bound receivers' events. Returns
        /// the message of a receiver that cancelled, or null.
        /// </summary>
        internal string PutFile(string name, byte[] content, SPUser user, out bool added)
        {
            SPListItem item = FindItem(name);
            added = null == item;
            SPItemEventProperties adding = NewProperties(item, name, user);
            if (!StandInSite.RaiseEvent(added ? "ItemAdding" : "ItemUpdating", adding))
            {
                return adding.ErrorMessage;
            }
            if (added)
            {
                lock (ItemList)
                {
                    item = new SPListItem(this, ++m_lastItemId, name, user);
                    ItemList.Add(item);
                }
            }
            item.File.Content = content;
            SPItemEventProperties after = NewProperties(item, name, user);
            return StandInSite.RaiseEvent(added ? "ItemAdded" : "ItemUpdated", after) ? null : after.ErrorMessage;
        }

        /// <summary>Deletes a file, raising ItemDeleting (which may cancel) and ItemDeleted.</summary>
        internal string DeleteFile(string name, SPUser user)
        {
            SPListItem item = FindItem(name);
            if (null == item)
            {
                throw new FileNotFoundException(Title + "/" + name);
            }
            SPItemEventProperties deleting = NewProperties(item, name, user);
            if (!StandInSite.RaiseEvent("ItemDeleting", deleting))
            {
                return deleting.ErrorMessage;
            }
            lock (ItemList)
            {
                ItemList.Remove(item);
            }
            SPItemEventProperties deleted = NewProperties(null, name, user);
            deleted.ListItemId = item.ID;
            return StandInSite.RaiseEvent("ItemDeleted", deleted) ? null : deleted.ErrorMessage;
        }

        private SPListItem FindItem(string name)
        {
            lock (ItemList)
            {
                return ItemList.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        private SPItemEventProperties NewProperties(SPListItem item, string name, SPUser user)
        {
            SPItemEventProperties properties = new SPItemEventProperties
            {
                List = this,
                ListItem = item,
                ListItemId = (null != item) ? item.ID : 0,
                ListTitle = Title,
                SiteId = ParentWeb.Site.ID,
                WebUrl = ParentWeb.Url,
                UserLoginName = user.LoginName,
                UserDisplayName = user.Name,
                OriginatingUserToken = user.UserToken,
                BeforeUrl = Title + "/" + name,
            };
            properties.AfterProperties["vti_title"] = name;
            properties.AfterProperties["vti_author"] = user.LoginName;
            return properties;
        }
    }

    public enum SPEventReceiverType
    {
        ItemDeleting = 3,
        ItemAdded = 10001,
        ItemUpdated = 10002,
        FieldUpdated = 10102,
    }

    public enum SPEventReceiverStatus
    {
        Continue = 0,
        CancelWithError = 2,
    }

    public class SPItemEventDataCollection : Hashtable
    {
    }

    public class SPItemEventProperties
    {
        internal SPItemEventProperties() { AfterProperties = new SPItemEventDataCollection(); }

        public SPList List { get; internal set; }
        public SPListItem ListItem { get; internal set; }
        public int ListItemId { get; internal set; }
        public string ListTitle { get; internal set; }
        public Guid SiteId { get; internal set; }
        public string WebUrl { get; internal set; }
        public string UserLoginName { get; internal set; }
        public string UserDisplayName { get; internal set; }
        public SPUserToken OriginatingUserToken { get; internal set; }
        public string BeforeUrl { get; internal set; }
        public SPItemEventDataCollection AfterProperties { get; private set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// This stub gives back the list's existing web; SharePoint opens a new SPWeb that the
        /// caller must dispose.
        /// </summary>
        public SPWeb OpenWeb() { return List.ParentWeb; }
    }

    public abstract class SPItemEventReceiver
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemDeleted(SPItemEventProperties properties) { }
        public virtual void ItemFileMoving(SPItemEventProperties properties) { }
        public virtual void ItemFileMoved(SPItemEventProperties properties) { }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>The stand-in has no accounts to switch to; the code runs as it is.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPServiceContext
    {
        public SPSite Site { get; private set; }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext { Site = site };
        }
    }

    /// <summary>The current request's web, and its list from the List query value.</summary>
    public class SPContext
    {
        public static SPContext Current
        {
            get { return (null == HttpContext.Current) ? null : new SPContext(); }
        }

        public SPWeb Web { get { return StandInSite.Web; } }

        public SPList List
        {
            get
            {
                Guid id;
                return Guid.TryParse(HttpContext.Current.Request.QueryString["List"], out id)
                    ? Web.Lists.FirstOrDefault(l => l.ID == id) : null;
            }
        }
    }
}
