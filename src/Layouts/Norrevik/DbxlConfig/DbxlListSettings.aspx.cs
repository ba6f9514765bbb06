/*
 * Provides the list settings page for the DBXL item event receiver. On first load it copies a
 * ReceiverData read for the current list into the form controls, and on Save, Test or Synchronize
 * it builds a new ReceiverData from the controls and saves it to the list. Test and Synchronize
 * then run inside an SPStatefulLongOperation. Progress is shown by pushing small scripts into two
 * spans that the operation page creates, and End shows an alert before redirecting. Locals
 * captured by the nested delegates carry results and error text from the work back to the code
 * that builds the final alert.
 */
using System;
using System.Web;
using System.Web.UI;
using Norrevik.Dbxl.SharePoint.EventReceivers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Text;
using System.Threading;
using System.Linq;

namespace Norrevik.Dbxl.SharePoint.Layouts.Norrevik.DbxlConfig
{
	/// <summary>
	/// Summary description for DbxlListSettings.
	/// </summary>
	public class DbxlListSettings : LayoutsPageBase
	{
		/// <summary>
		/// Control fields that ASP.NET binds by ID to the page markup; the code reads and writes
		/// the inputs and the version label.
		/// </summary>
		protected EncodedLiteral EncodedLiteral1;
		protected ClusteredDirectionalSeparatorArrow ClusteredDirectionalSeparatorArrow1;
		protected FormattedStringWithListType FormattedStringWithListType1;
		protected ClusteredDirectionalSeparatorArrow ClusteredDirectionalSeparatorArrow2;
		protected EncodedLiteral EncodedLiteral2;
		protected System.Web.UI.UserControl DBXLConfigSection;
		protected System.Web.UI.WebControls.Label LabelTextLabel;
		protected System.Web.UI.WebControls.Label ExampleTextLabel;
		protected InputFormTextBox DBXLUrl;
		protected System.Web.UI.WebControls.Label Label2;
		protected InputFormTextBox DbxlDocTypeName;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.Label Label5;
		protected System.Web.UI.WebControls.Label Label7;
		protected InputFormTextBox DbxlSubmitCondition;
		protected System.Web.UI.UserControl DBXLSubmitConfigSection;
		protected System.Web.UI.WebControls.Label NameXpathLabel;
		protected System.Web.UI.WebControls.Label ExampleNameXpathLabel;
		protected System.Web.UI.WebControls.Label Label8;
		protected InputFormTextBox NameXpath;
		protected System.Web.UI.WebControls.Label AuthorXpathLabel;
		protected InputFormTextBox AuthorXpath;
		protected System.Web.UI.WebControls.Label DescXpathLabel;
		protected InputFormTextBox DescXpath;
		protected System.Web.UI.UserControl SecurityConfig;
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.Label Label6;
		protected InputFormTextBox SecureStoreApplicationID;
		protected System.Web.UI.UserControl NotificationsSection;
		protected System.Web.UI.WebControls.Label Label1;
		protected PeopleEditor NotificationEmails;
		protected System.Web.UI.UserControl DbxlEnableSection;
		protected InputFormCheckBox enableDBXLSubmit;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder4;
		protected System.Web.UI.WebControls.Button BtnSynchronize;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
		protected System.Web.UI.WebControls.Button BtnTest;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder2;
		protected System.Web.UI.WebControls.Button BtnSave;
		protected System.Web.UI.WebControls.PlaceHolder PlaceHolder3;
		protected System.Web.UI.WebControls.Button BtnCancel;
		protected System.Web.UI.WebControls.Label DbxlEventReceiverVersion;

		/// <summary>
		/// The list comes from the request's SharePoint context, so the page must be opened in the
		/// context of a list.
		/// </summary>
		public SPList CurrentList
		{
			get
			{
				return SPContext.Current.List;
			}
		}

		/// <summary>
		/// On load, wire up the events and populate the controls
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected void Page_Load(object sender, EventArgs e)
		{
			// Handlers are attached on every request, postbacks included, because ASP.NET raises
			// Click events after Load and a handler attached only on the first request would never
			// run.
			BtnCancel.Click += new EventHandler(BtnCancel_Click);
			BtnSave.Click += new EventHandler(BtnSave_Click);
			BtnTest.Click += new System.EventHandler(BtnTest_Click);
			BtnSynchronize.Click += new System.EventHandler(BtnSynchronize_Click);
			// Controls are filled only on the first request; refilling them on postback would
			// overwrite the user's edits before the click handlers read them.
			if (!IsPostBack)
			{
				ReceiverData receiverData = new ReceiverData(CurrentList);

				if (receiverData != null)
				{
					this.NameXpath.Text = receiverData.NameXPath;
					this.AuthorXpath.Text = receiverData.AuthorXPath;
					this.DBXLUrl.Text = receiverData.ServiceBaseUrl;
					this.SecureStoreApplicationID.Text = receiverData.AppID;
					this.DbxlDocTypeName.Text = receiverData.DocTypeName;
					this.DescXpath.Text = receiverData.DescXPath;
					this.enableDBXLSubmit.Checked = receiverData.Enabled;
					this.NotificationEmails.CommaSeparatedAccounts = receiverData.NotifyOnError;
					this.DbxlSubmitCondition.Text = receiverData.ConditionalSubmit;
				}

				// Shows the assembly version and last modified value from Utilities in the page
				// footer label.
				DbxlEventReceiverVersion.Text = String.Format("Norrevik DBXL for SharePoint version {0} (last updated {1})",
					Utilities.AssemblyVersion,
					Utilities.AssemblyLastModified);
			}
		}

		void BtnSynchronize_Click(object sender, System.EventArgs e)
		{
			// Settings are saved without redirecting, so the stored configuration matches what is
			// synchronized; the long operation does its own redirect.
			SaveSettings(false);
			SynchronizeList(this.CurrentList);
		}

		void BtnTest_Click(object sender, System.EventArgs e)
		{
			// The form values are saved before testing, so they are kept even when the test
			// reports errors.
			SaveSettings(false);
			TestReceiverSettings();
		}

		//implmentation of the event that occurs when the "Save" button is clicked
		void BtnSave_Click(object sender, EventArgs e)
		{
			SaveSettings(true);
		}

		/// <summary>
		/// Only Save passes true; Test and Synchronize end through SPStatefulLongOperation.End,
		/// which does its own redirect.
		/// </summary>
		private void SaveSettings(Boolean redirect)
		{
			ReceiverData newData = GetReceiverData();

			//do the updates
			newData.Save(CurrentList);

			if (redirect)
			{
				Redirect();
			}
		}

		//implementation of the event for the "cancel" button - close with no changes
		void BtnCancel_Click(object sender, EventArgs e)
		{
			Redirect();
		}

		private void Redirect()
		{
			// With UseSource, a Source query parameter on the request takes precedence; otherwise
			// the target is listedit.aspx resolved under the layouts folder.
			SPUtility.Redirect(GetLayoutsRelativeRedirectUrl(), SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current);
		}

		//return a data url string for the current list
		private string GetLayoutsRelativeRedirectUrl()
		{
			// The incoming List query value is URL-encoded again so the list identifier survives
			// as one query parameter.
			return string.Format("listedit.aspx?List={0}", SPEncode.UrlEncode(Request.QueryString["List"]));
		}

		private ReceiverData GetReceiverData()
		{
			// Every field shown here is overwritten from the form, so the saved and tested values
			// are exactly what the user entered.
			return new ReceiverData(CurrentList)
			{
				AppID = this.SecureStoreApplicationID.Text,
				NameXPath = this.NameXpath.Text,
				AuthorXPath = this.AuthorXpath.Text,
				DescXPath = this.DescXpath.Text,
				DocTypeName = this.DbxlDocTypeName.Text,
				Enabled = this.enableDBXLSubmit.Checked,
				ServiceBaseUrl = this.DBXLUrl.Text,
				NotifyOnError = this.NotificationEmails.CommaSeparatedAccounts,
				ConditionalSubmit = DbxlSubmitCondition.Text

			};
		}

		private void TestReceiverSettings()
		{
			// If the test fails, the user returns to the referring page to correct the settings.
			string redirectUrl = base.Request.UrlReferrer.ToString();
			ReceiverData settings = GetReceiverData();
			SPList curlist = CurrentList;
			// This local hides the static leadingHtmlText, so the test page shows its own heading
			// text.
			string leadingHtmlText = SPEncode.HtmlEncode("Testing settings");
			StringBuilder sbErrorMessages = new StringBuilder();
			// The delegates set these shared locals inside Run, and the code after Run reads them
			// to choose the alert and the redirect.
			bool settingsOK = false;

			SPStatefulLongOperation.Begin(
				"<span id='leadingHTML'>" + SPEncode.HtmlEncode(leadingHtmlText) + "</span>",
				"<span id='trailingHTML'>Please wait...</span>",
				delegate(SPStatefulLongOperation op)
				{
					op.Run(delegate(SPLongOperationState opState)
					{
						opState.Status = string.Empty;
						// Each callback replaces the status with a fresh script and collects any
						// error text; the statusMsg argument is not used.
						settingsOK = DbxlItemEventReceiver.TestSettings(curlist, settings,
						  (statusMsg, errorMsg) =>
						  {
							  opState.Status = GetTestStatus(leadingHtmlText, errorMsg);
							  //append the error messages, to be included in the response to the user 
							  if (errorMsg != null)
							  {
								  sbErrorMessages.Append(errorMsg);
							  }
						  }
						  );

						// The pause keeps the last status on screen before the operation ends.
						Thread.Sleep(2000);

					});


					string doneInformation;
					if (settingsOK)
					{
						// The C# "\\n" becomes a JavaScript \n, so the alert lists the errors on a
						// new line. ScriptEncode keeps quotes in the messages from breaking the
						// alert string.
						doneInformation = string.Format("alert('Settings validated');");
					}
					else
					{
						doneInformation = string.Format("alert('Settings contain errors\\n{0}'); ",
							SPEncode.ScriptEncode(sbErrorMessages.ToString()));
					}

					// On success the page goes to listedit.aspx under layouts, as Save does; on
					// failure it goes back to the referrer.
					SPRedirectFlags redirectFlags = SPRedirectFlags.UseSource;
					if (settingsOK)
					{
						redirectUrl = GetLayoutsRelativeRedirectUrl();
						redirectFlags |= SPRedirectFlags.RelativeToLayoutsPage;
					}

					// End redirects and runs doneInformation, so the user sees the alert.
					op.End(redirectUrl, redirectFlags, this.Context, "", doneInformation);
				});

		}

		/// <summary>
		/// Heading text for the synchronize progress page, also passed to every GetSyncStatus call.
		/// </summary>
		static string leadingHtmlText = "Synchronizing list with DBXL";

		private void SynchronizeList(SPList list)
		{
			string redirectUrl = base.Request.UrlReferrer.ToString();

			ReceiverData settings = GetReceiverData();
			// Enabled is forced on only for this in-memory copy passed to the submit call; the
			// saved settings keep the checkbox value.
			settings.Enabled = true;

			SPContext dbxlSiteContext = SPContext.Current;

			StringBuilder sbErrorMessages = new StringBuilder();
			// The counts from the last callback are kept, so the final status can be shown after
			// the submit returns or throws.
			int lastUpdateCount = 0;
			int lastTotalCount = 0;
			int lastErrorCount = 0;

			//show status while the long operation runs
			SPStatefulLongOperation.Begin(
				"<span id='leadingHTML'>" + SPEncode.HtmlEncode(leadingHtmlText) + "</span>",
			   "<span id='trailingHTML'>Please wait...</span>",
			   delegate(SPStatefulLongOperation op)
			   {
				   // Set only in the catch block; it decides between "completed" and "failed" in
				   // the alert.
				   bool errorsOccurred = false;

				   op.Run(opState =>
				   {
					   opState.Status = string.Empty;
					   try
					   {
						       DbxlItemEventReceiver.SubmitListItemsToDBXL(dbxlSiteContext, list, settings,
								 (totalCount, updateCount, errorCount, errorMsg) =>
								 {
									 lastTotalCount = totalCount;
									 lastUpdateCount = updateCount;
									 lastErrorCount = errorCount;
									 opState.Status = GetSyncStatus(leadingHtmlText, totalCount, updateCount, errorCount, "");

									   //append the error messages, to be included in the response to the user 
									   //UNLESS the length limit has alread been reached
									   if (errorMsg != null && sbErrorMessages.Length < 500)
									   {
										   sbErrorMessages.AppendLine(errorMsg);
									   }
								 }
							 );

						   Thread.Sleep(1000);
						   // The final status repeats the counts and adds the collected error
						   // text.
						   opState.Status = GetSyncStatus(leadingHtmlText, lastTotalCount, lastUpdateCount, lastErrorCount, sbErrorMessages.ToString());
						   Thread.Sleep(1000); //show the final results for a bit longer
					   }
					   catch (Exception ex)
					   {
						   // The exception message is added whatever the 500-character limit, and
						   // the alert reports failure.
						   sbErrorMessages.AppendLine(ex.Message);
						   errorsOccurred = true;
						   Thread.Sleep(1000);
						   opState.Status = GetSyncStatus(leadingHtmlText, lastTotalCount, lastUpdateCount, lastErrorCount, sbErrorMessages.ToString());
						   Thread.Sleep(1000); //show the final results for a bit longer
					   }

				   });

				   // The leading newline puts the errors on their own line in the alert, after
				   // "Synchronization completed" or "failed".
				   if (sbErrorMessages.Length > 0)
					   sbErrorMessages.Insert(0, "\n");

				   string doneInformation =
						string.Format(@"alert('Synchronization {0}{1}'); ", errorsOccurred ? "failed" : "completed", SPEncode.ScriptEncode(sbErrorMessages.ToString()));

				   // Unlike the test, synchronization always returns to the referring page, or to
				   // a Source parameter if one is given.
				   op.End(redirectUrl, SPRedirectFlags.Default | SPRedirectFlags.UseSource, this.Context, "", doneInformation);
			   });
		}

		private string GetSyncStatus(string leadingHtmlText, int totalCount, int updateCount, int errorCount, string errorMessages)
		{
			// For example, 10 items, 3 processed and 1 error give "Processed 3 of 10 with 1 errors
			// " followed by any error text.
			string trailingHtmlText = string.Format("Processed {0} of {1} with {2} errors {3}", updateCount, totalCount, errorCount, errorMessages);
			// The script sets the text of the leadingHTML and trailingHTML spans written by Begin.
			// Both values are script-encoded so they can sit inside the single-quoted strings.
			return string.Format(@"<script type='text/javascript'>document.all.item('leadingHTML').innerText = '{0}';document.all.item('trailingHTML').innerText = '{1}';</script>",
				SPEncode.ScriptEncode(leadingHtmlText), SPEncode.ScriptEncode(trailingHtmlText));
		}

		private string GetTestStatus(string leadingHtmlText, string errorMessages)
		{
			string trailingHtmlText;
			if (string.IsNullOrEmpty(errorMessages))
			{
				// A null or empty error argument from a test callback shows "0 errors"; each call
				// replaces the status text rather than adding to it.
				trailingHtmlText = "0 errors";
			}
			else
			{
				trailingHtmlText = string.Format("Errors {0}", errorMessages);
			}
			return string.Format(@"<script type='text/javascript'>document.all.item('leadingHTML').innerText = '{0}';document.all.item('trailingHTML').innerText = '{1}';</script>",
				SPEncode.ScriptEncode(leadingHtmlText), SPEncode.ScriptEncode(trailingHtmlText));
		}
	}
}
