<%@ Application Language="C#" %>
<%@ Import Namespace="System.Security.Principal" %>
<script runat="server">
    // Stand-in service's sign-in: Basic credentials are checked against the Accounts setting
    // ("login:password;..."). Anything under /secure/ needs them; elsewhere callers may be
    // anonymous, but wrong credentials are refused everywhere.
    void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        string header = Request.Headers["Authorization"];
        string account = null;
        if (null != header && header.StartsWith("Basic "))
        {
            string pair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            if (Array.IndexOf(System.Configuration.ConfigurationManager.AppSettings["Accounts"].Split(';'), pair) >= 0)
            {
                account = pair.Substring(0, pair.IndexOf(':'));
                Context.User = new GenericPrincipal(new GenericIdentity(account, "Basic"), new string[0]);
            }
        }
        if (null == account && (null != header || Request.Path.StartsWith("/secure/", StringComparison.OrdinalIgnoreCase)))
        {
            Response.StatusCode = 401;
            Response.AddHeader("WWW-Authenticate", "Basic realm=\"DBXL\"");
            CompleteRequest();
        }
    }
</script>
