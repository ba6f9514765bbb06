using System;
using Microsoft.SharePoint.Administration;

namespace Norrevik.Dbxl.SharePoint
{
    /// <summary>
    /// The diagnostics area and category that this solution's traces are written under.
    /// </summary>
    public static class DiagnosticsService
    {
        public const string DefaultCategory = "Event Receiver";

        public const int ErrorSavingToDbxlEventID = 1001;

        public static readonly SPDiagnosticsArea Area = new SPDiagnosticsArea("Norrevik DBXL",
            new SPDiagnosticsCategory[] { new SPDiagnosticsCategory(DefaultCategory, TraceSeverity.Medium, EventSeverity.Error) });
    }
}
