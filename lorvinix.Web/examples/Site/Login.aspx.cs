/*
 * Login page: it rejects a blank user name with an error message, or keeps the name in session and
 * signs the user in with a persistent or a session cookie.
 */
using System;
using System.Web.UI.WebControls;
using lorvinix.Web.UI;

namespace Site
{
    public class Login : PageBase
    {
        protected Label Message;
        protected TextBox UserName;
        protected CheckBox Remember;

        protected void SignIn_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UserName.Text))
            {
                ShowMessage(Message, "Enter a user name.", "error");
                return;
            }
            SetToSession("UserName", UserName.Text);
            // Checked gives a cookie with an expiry date. Unchecked passes false, and the cookie
            // then has no expiry in the tests.
            if (Remember.Checked)
            {
                SetAuthenticatedUserCookieAndRedirectToDefaultPage(UserName.Text);
            }
            else
            {
                SetAuthenticatedUserCookieAndRedirectToDefaultPage(UserName.Text, false);
            }
        }
    }
}
