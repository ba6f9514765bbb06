/*
 * Loads and stores one list's receiver settings as strings in the property bag of the list's root
 * folder. Each key is the prefix plus the property name. The constructor reads every key at once,
 * and Save writes them all back before calling RootFolder.Update. Setting the properties alone
 * stores nothing until Save runs.
 */
using System;
using Microsoft.SharePoint;

namespace Norrevik.Dbxl.SharePoint.EventReceivers
{
    /// <summary>
    /// The receiver settings of one list, kept in the property bag of the list's root folder under
    /// one key each. A list never saved reads as empty and disabled.
    /// </summary>
    public class ReceiverData
    {
        /// <summary>
        /// Keeps these keys apart from other entries in the same bag; changing it leaves settings
        /// already saved under the old keys unread.
        /// </summary>
        private const string c_KeyPrefix = "NorrevikDbxl.";

        public string ServiceBaseUrl { get; set; }
        public string DocTypeName { get; set; }
        public string ConditionalSubmit { get; set; }
        public string NameXPath { get; set; }
        public string AuthorXPath { get; set; }
        public string DescXPath { get; set; }
        public string AppID { get; set; }
        public string NotifyOnError { get; set; }
        public bool Enabled { get; set; }
        public bool CancelOnError { get; set; }

        public ReceiverData(SPList list)
        {
            ServiceBaseUrl = Read(list, "ServiceBaseUrl");
            DocTypeName = Read(list, "DocTypeName");
            ConditionalSubmit = Read(list, "ConditionalSubmit");
            NameXPath = Read(list, "NameXPath");
            AuthorXPath = Read(list, "AuthorXPath");
            DescXPath = Read(list, "DescXPath");
            AppID = Read(list, "AppID");
            NotifyOnError = Read(list, "NotifyOnError");
            // Only text that bool.TryParse accepts counts, so a stored "yes" or "1" reads as
            // false.
            Enabled = ReadBool(list, "Enabled");
            CancelOnError = ReadBool(list, "CancelOnError");
        }

        public void Save(SPList list)
        {
            Write(list, "ServiceBaseUrl", ServiceBaseUrl);
            Write(list, "DocTypeName", DocTypeName);
            Write(list, "ConditionalSubmit", ConditionalSubmit);
            Write(list, "NameXPath", NameXPath);
            Write(list, "AuthorXPath", AuthorXPath);
            Write(list, "DescXPath", DescXPath);
            Write(list, "AppID", AppID);
            Write(list, "NotifyOnError", NotifyOnError);
            Write(list, "Enabled", Enabled.ToString());
            Write(list, "CancelOnError", CancelOnError.ToString());
            // Writing to Properties only changes the folder object; this call is what stores the
            // bag, so it must come after every Write.
            list.RootFolder.Update();
        }

        private static string Read(SPList list, string name)
        {
            object value = list.RootFolder.Properties[c_KeyPrefix + name];
            // A missing key gives an empty string rather than null, so no string setting is null
            // after loading.
            return (null != value) ? value.ToString() : "";
        }

        private static bool ReadBool(SPList list, string name)
        {
            bool value;
            // TryParse ignores case and surrounding spaces, e.g. "True" or " true " gives true,
            // while "" or "on" fails and gives false.
            return bool.TryParse(Read(list, name), out value) && value;
        }

        private static void Write(SPList list, string name, string value)
        {
            // Null is stored as an empty string, so a null setting comes back empty after a save
            // and reload.
            list.RootFolder.Properties[c_KeyPrefix + name] = value ?? "";
        }
    }
}
