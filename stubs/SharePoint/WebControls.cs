// Stand-in for Microsoft.SharePoint.WebControls and the long-operation page: plain ASP.NET
// controls under SharePoint's names, and a long operation that streams its status into the
// response. Not the real product.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page { }
    public class InputFormTextBox : TextBox { }
    public class InputFormCheckBox : CheckBox { }
    public class EncodedLiteral : Literal { }
    public class ClusteredDirectionalSeparatorArrow : Control { }
    public class FormattedStringWithListType : Control { }

    /// <summary>A text box of comma-separated login names.</summary>
    public class PeopleEditor : TextBox
    {
        public string CommaSeparatedAccounts
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}

namespace Microsoft.SharePoint
{
    public class SPLongOperationState
    {
        private readonly HttpResponse m_response;
        private string m_status;

        internal SPLongOperationState(HttpResponse response) { m_response = response; }

        /// <summary>Each status is written to the page as it is set.</summary>
        public string Status
        {
            get { return m_status; }
            set
            {
                m_status = value;
                m_response.Write(value + "\n");
                m_response.Flush();
            }
        }
    }

    /// <summary>
    /// Replaces the page with the leading and trailing HTML, streams each status, and at End
    /// writes the given script and then the navigation to the URL.
    /// </summary>
    public class SPStatefulLongOperation
    {
        private readonly HttpContext m_context;

        private SPStatefulLongOperation(HttpContext context) { m_context = context; }

        public static void Begin(string leadingHtml, string trailingHtml, Action<SPStatefulLongOperation> operation)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.ContentType = "text/html";
            response.Write("<html><body><h2>" + leadingHtml + "</h2><p>" + trailingHtml + "</p>\n");
            response.Flush();
            operation(new SPStatefulLongOperation(HttpContext.Current));
            response.End();
        }

        public void Run(Action<SPLongOperationState> operation)
        {
            operation(new SPLongOperationState(m_context.Response));
        }

        public void End(string url, SPRedirectFlags flags, HttpContext context, string queryString, string script)
        {
            url = SPUtility.GetRedirectUrl(url, flags, context);
            if (!string.IsNullOrEmpty(queryString))
            {
                url += (url.Contains("?") ? "&" : "?") + queryString;
            }
            context.Response.Write("<script type='text/javascript'>" + script + "window.location.href = '"
                + SPEncode.ScriptEncode(url) + "';</script></body></html>");
        }
    }
}
