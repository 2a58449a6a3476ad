/*
 * Example page on PageBase used by the web tests. Every request gives the grid its list, because
 * sorting, paging and rebinding need the data again on postbacks. The first request binds the grid
 * and fills the color list, and each postback adds one to a visit count kept in view state. The
 * buttons show or clear a message, send files as downloads, or go to the login page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Security;
using System.Web.UI.WebControls;
using lorvinix.Web.UI;
using lorvinix.Web.UI.WebControls;

namespace Site
{
    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class Color
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }

    public class Default : PageBase
    {
        protected Label Welcome;
        protected Label Visits;
        protected Label Message;
        protected DropDownList Colors;
        protected GridView People;

        protected void Page_Load(object sender, EventArgs e)
        {
            // GridView does not keep its DataSource across postbacks, so the list is set on every
            // request before the event handlers run.
            People.DataSource = new List<Person>
            {
                new Person { Name = "Dan", Age = 41 }, new Person { Name = "Ann", Age = 30 }, new Person { Name = "Eve", Age = 25 },
                new Person { Name = "Bob", Age = 52 }, new Person { Name = "Cid", Age = 19 }
            };
            if (!IsPostBack)
            {
                People.DataBind();
                // Control.Load is an event, so the extension method is called by its class.
                ListControlExtensions.Load(Colors, new[] { new Color { Name = "Red", Code = "R" }, new Color { Name = "Blue", Code = "B" } }, "Name", "Code", true, "(choose)");
            }
            else
            {
                // Counted only on postbacks. The tests see "0" after the first load and "2" after
                // two postbacks.
                SetToViewState("Visits", GetFromViewState<int>("Visits") + 1);
            }
            Visits.Text = GetFromViewState<int>("Visits").ToString();
            // The user name is stored in session by the login page.
            Welcome.Text = "Hello " + GetFromSession<string>("UserName");
        }

        protected void People_Sorting(object sender, GridViewSortEventArgs e)
        {
            // Sorting, paging and rebinding are handed to grid extension methods. The tests show a
            // second click on the same column reverses the order.
            People.ManageSortingEvent(e);
        }

        protected void People_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            People.ManagePageIndexChangingEvent(e);
        }

        protected void People_DataBinding(object sender, EventArgs e)
        {
            People.ManageDataBindingEvent<Person>();
        }

        protected void Greet_Click(object sender, EventArgs e)
        {
            // SelectedItem may be the "(choose)" item, whose text is then shown.
            ShowMessage(Message, "Favourite color: " + Colors.SelectedItem.Text);
        }

        protected void Clear_Click(object sender, EventArgs e)
        {
            ClearMessage(Message);
        }

        protected void DownloadBytes_Click(object sender, EventArgs e)
        {
            // The same download helper takes bytes, a stream or a file path, and the content type
            // comes from the file name.
            ShowFileDownloadDialog("hello.txt", Encoding.UTF8.GetBytes("Hello " + GetFromSession<string>("UserName")));
        }

        protected void DownloadStream_Click(object sender, EventArgs e)
        {
            ShowFileDownloadDialog("Report.PDF", new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4 report")));
        }

        protected void DownloadFile_Click(object sender, EventArgs e)
        {
            ShowFileDownloadDialog("Notes.TXT", Server.MapPath("~/App_Data/notes.txt"));
        }

        protected void SignOut_Click(object sender, EventArgs e)
        {
            FormsAuthentication.SignOut();
            // "signedout=1" reaches the login page's query string, as the tests check.
            RedirectsToLoginPage("signedout=1");
        }

        protected void SignInAgain_Click(object sender, EventArgs e)
        {
            RedirectsToLoginPage();
        }
    }
}
