// Stand-in for Microsoft.SharePoint.Administration: the web application's mail sender and the
// trace log, which here is one line on standard error. Not the real product.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplication
    {
        public string OutboundMailSenderAddress
        {
            get { return (string)StandInSite.Config.Attribute("mailSender"); }
        }
    }

    public enum TraceSeverity
    {
        Medium = 50,
    }

    public enum EventSeverity
    {
        Error = 40,
    }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// This stub drops the trace and event severities, whereas SharePoint keeps them as the
        /// category's default severities.
        /// </summary>
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public SPDiagnosticsArea Area { get; internal set; }
    }

    public class SPDiagnosticsCategoryCollection : KeyedCollection<string, SPDiagnosticsCategory>
    {
        protected override string GetKeyForItem(SPDiagnosticsCategory item) { return item.Name; }
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = new SPDiagnosticsCategoryCollection();
            foreach (SPDiagnosticsCategory category in categories)
            {
                category.Area = this;
                Categories.Add(category);
            }
        }

        public string Name { get; private set; }
        public SPDiagnosticsCategoryCollection Categories { get; private set; }
    }

    public class SPDiagnosticsService
    {
        public static readonly SPDiagnosticsService Local = new SPDiagnosticsService();

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}/{2} {3} {4}: {5}", DateTime.Now,
                category.Area.Name, category.Name, severity, id, output);
        }
    }
}
