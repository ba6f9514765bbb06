using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Norrevik.Dbxl.SharePoint.Tests
{
    public class SettingsPageTests
    {
        [Fact]
        public void PageShowsStoredSettingsAndVersion()
        {
            Site.PostSettings("Documents", "BtnSave", docType: "Timesheet", nameXPath: "/a/name", notify: @"norrevik\bob");

            string page = Site.Send("GET", Site.SettingsPage("Documents")).Body;

            Assert.Equal(Site.ServiceUrl, Site.Field(page, "DBXLUrl"));
            Assert.Equal("Timesheet", Site.Field(page, "DbxlDocTypeName"));
            Assert.Equal("/a/name", Site.Field(page, "NameXpath"));
            Assert.Equal(@"norrevik\bob", Site.Field(page, "NotificationEmails"));
            Assert.Matches("name=\"enableDBXLSubmit\" checked", page);
            Assert.Matches(@"Norrevik DBXL for SharePoint version \d+\.\d+\.\d+\.\d+ \(last updated ", page);
        }

        [Fact]
        public void SaveStoresAndReturnsToListSettings()
        {
            Site.Response response = Site.PostSettings("Documents", "BtnSave", docType: "Invoice", enabled: false);

            Assert.Equal(302, response.Status);
            Assert.StartsWith("/_layouts/listedit.aspx?List=", response.Location);
            Assert.Contains("DBXL settings", Site.Send("GET", response.Location).Body);
            string page = Site.Send("GET", Site.SettingsPage("Documents")).Body;
            Assert.Equal("Invoice", Site.Field(page, "DbxlDocTypeName"));
            Assert.DoesNotMatch("name=\"enableDBXLSubmit\" checked", page);
        }

        [Fact]
        public void CancelReturnsWithoutStoring()
        {
            Site.PostSettings("Documents", "BtnSave", docType: "Invoice");

            Site.Response response = Site.PostSettings("Documents", "BtnCancel", docType: "Changed");

            Assert.Equal(302, response.Status);
            Assert.StartsWith("/_layouts/listedit.aspx?List=", response.Location);
            Assert.Equal("Invoice", Site.Field(Site.Send("GET", Site.SettingsPage("Documents")).Body, "DbxlDocTypeName"));
        }

        [Fact]
        public void TestSettingsValidatesGoodSettingsAndStoresThem()
        {
            Site.Response response = Site.PostSettings("Documents", "BtnTest", docType: "Timesheet");

            Assert.Contains("'0 errors'", response.Body);
            Assert.Contains("alert('Settings validated');window.location.href = '/_layouts/listedit.aspx?List=", response.Body);
            Assert.Equal("Timesheet", Site.Field(Site.Send("GET", Site.SettingsPage("Documents")).Body, "DbxlDocTypeName"));
        }

        [Theory]
        [InlineData("", "Invoice", "DBXL URL cannot be blank")]
        [InlineData(null, "", "DocumentType Name cannot be blank")]
        [InlineData(null, "Unknown", @"Document type \u0027Unknown\u0027 not found")]
        [InlineData(null, "Unknown{1}", @"Document type \u0027Unknown{1}\u0027 not found")]
        [InlineData(Site.UnreachableUrl, "Invoice", "WebException: ")]
        public void TestSettingsReportsErrors(string url, string docType, string message)
        {
            Site.Response response = Site.PostSettings("Documents", "BtnTest", url: url, docType: docType);

            Assert.Contains(@"alert('Settings contain errors\n" + message, response.Body);
            Assert.Contains("window.location.href = '" + Site.Url + "/_layouts/Norrevik/DbxlConfig/DbxlListSettings.aspx?List=", response.Body);
        }

        [Fact]
        public void SynchronizeSubmitsEveryItem()
        {
            Site.PostSettings("Documents", "BtnSave", enabled: false);
            string first = Site.NewName(), second = Site.NewName();
            Site.Put("Documents", first + ".xml", "<a>1</a>");
            Site.Put("Documents", second + ".xml", "<a>2</a>");
            Assert.Null(Site.Document(first));

            Site.Response response = Site.PostSettings("Documents", "BtnSynchronize", enabled: false);

            Match counts = Regex.Matches(response.Body, @"Processed (\d+) of (\d+) with (\d+) errors").Cast<Match>().Last();
            Assert.Equal(int.Parse(counts.Groups[2].Value), int.Parse(counts.Groups[1].Value) + int.Parse(counts.Groups[3].Value));
            Assert.Contains("alert('Synchronization completed", response.Body);
            Assert.Equal("<a>2</a>", Site.Document(second).Value);
            Assert.NotNull(Site.Document(first));
        }
    }
}
