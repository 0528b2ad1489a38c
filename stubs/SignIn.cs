// Stand-in for the sign-in page, which is outside this code: it puts the name given as
// ?user=NAME into Session["usverr"], where the page reads the signed-in user, and does nothing else.
using System;
using System.Web;

public class SignIn : IHttpModule
{
    public void Init(HttpApplication app)
    {
        app.PostAcquireRequestState += delegate
        {
            HttpContext context = app.Context;
            string user = context.Request.QueryString["user"];
            if (user != null && context.Session != null)
            {
                context.Session["usverr"] = user;
            }
        };
    }

    public void Dispose()
    {
    }
}
