// Stand-in for the Secure Store Service: target applications and their user name and password
// come from the <targetApplication> entries of the site's configuration. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.SharePoint;

namespace Microsoft.BusinessData.Infrastructure.SecureStore
{
    public enum SecureStoreCredentialType
    {
        UserName = 0,
        Password = 1,
        WindowsUserName = 3,
        WindowsPassword = 4,
    }

    public interface ISecureStoreCredential
    {
        SecureStoreCredentialType CredentialType { get; }
        SecureString Credential { get; }
    }

    public interface ISecureStoreProvider
    {
        SecureStoreCredentialCollection GetCredentials(string appId);
    }

    public class SecureStoreCredentialCollection : ReadOnlyCollection<ISecureStoreCredential>, IDisposable
    {
        public SecureStoreCredentialCollection(IList<ISecureStoreCredential> credentials) : base(credentials) { }

        public void Dispose()
        {
            foreach (ISecureStoreCredential credential in this)
            {
                credential.Credential.Dispose();
            }
        }
    }

    public class SecureStoreException : Exception
    {
        public SecureStoreException(string message) : base(message) { }
    }

    public class SecureStoreCredentialsNotFoundException : SecureStoreException
    {
        public SecureStoreCredentialsNotFoundException(string message) : base(message) { }
    }

    public class SecureStoreTargetApplicationNotFoundException : SecureStoreException
    {
        public SecureStoreTargetApplicationNotFoundException(string message) : base(message) { }
    }
}

namespace Microsoft.Office.SecureStoreService.Server
{
    public class SecureStoreServiceTargetApplicationNotFoundException : SecureStoreException
    {
        public SecureStoreServiceTargetApplicationNotFoundException(string message) : base(message) { }
    }

    public interface ISecureStoreServiceContext
    {
        SPServiceContext Context { get; set; }
    }

    public static class SecureStoreProviderFactory
    {
        public static ISecureStoreProvider Create()
        {
            return new SecureStoreProvider();
        }

        private class StoredCredential : ISecureStoreCredential
        {
            public SecureStoreCredentialType CredentialType { get; set; }
            public SecureString Credential { get; set; }
        }

        private class SecureStoreProvider : ISecureStoreProvider, ISecureStoreServiceContext
        {
            /// <summary>
            /// This stub stores the context but never reads it, so every site gets the same
            /// credentials; the real provider uses the context to choose the Secure Store service
            /// application.
            /// </summary>
            public SPServiceContext Context { get; set; }

            public SecureStoreCredentialCollection GetCredentials(string appId)
            {
                XElement application = StandInSite.Config.Elements("targetApplication")
                    .FirstOrDefault(a => string.Equals((string)a.Attribute("id"), appId, StringComparison.OrdinalIgnoreCase));
                if (null == application)
                {
                    throw new SecureStoreServiceTargetApplicationNotFoundException("Target application not found: " + appId);
                }
                // Every target application yields exactly a Windows user name and a Windows
                // password here. The real store returns the fields that the target application
                // defines.
                return new SecureStoreCredentialCollection(new ISecureStoreCredential[]
                {
                    new StoredCredential { CredentialType = SecureStoreCredentialType.WindowsUserName, Credential = ToSecureString((string)application.Attribute("userName")) },
                    new StoredCredential { CredentialType = SecureStoreCredentialType.WindowsPassword, Credential = ToSecureString((string)application.Attribute("password")) },
                });
            }

            private static SecureString ToSecureString(string value)
            {
                SecureString secure = new SecureString();
                foreach (char c in value ?? "")
                {
                    secure.AppendChar(c);
                }
                secure.MakeReadOnly();
                return secure;
            }
        }
    }
}
