/*
 * Tests of MimeTypes and of the example site, driven through Browser against the site served
 * locally. Most tests sign in, post back with the names of clicked buttons or typed values, and
 * read the spans, grid cells, cookies and headers of the last response.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.UI;
using lorvinix.Web.UI;
using Xunit;

namespace lorvinix.Web.Tests
{
    public class SiteTests
    {
        [Fact]
        public void MimeTypeComesFromTheExtensionWhateverItsCase()
        {
            Assert.Equal("application/pdf", MimeTypes.GetFileMimeType("REPORT.PDF"));
            Assert.Equal("image/jpeg", MimeTypes.GetFileMimeType("photo.JPG"));
            Assert.Equal("text/plain", MimeTypes.GetFileMimeType("notes.txt"));
            // An unknown extension and a name with no extension both fall back to
            // application/octet-stream.
            Assert.Equal("application/octet-stream", MimeTypes.GetFileMimeType("setup.exe"));
            Assert.Equal("application/octet-stream", MimeTypes.GetFileMimeType("README"));
        }

        [Fact]
        public void ViewStateAndSessionHoldThePageState()
        {
            var browser = new Browser().SignIn("ann");
            Assert.Equal("Hello ann", browser.Text("Welcome"));
            Assert.Equal("0", browser.Text("Visits"));
            // Two postbacks give two visits, while the session keeps the welcome text.
            browser.PostBack("Greet=Greet").PostBack("Clear=Clear");
            Assert.Equal("2", browser.Text("Visits"));
            Assert.Equal("Hello ann", browser.Text("Welcome"));
        }

        [Fact]
        public void SignInGoesBackToTheAskedPageAndSignOutToTheLoginPage()
        {
            var browser = new Browser().Get("Default.aspx");
            // Asking for a page while signed out redirects to login, with the asked path encoded
            // in ReturnUrl.
            Assert.Equal("/Login.aspx?ReturnUrl=%2fDefault.aspx", browser.Address.PathAndQuery);
            browser.PostBack("UserName=ann", "Remember=on", "SignIn=Sign in");
            Assert.Equal("/Default.aspx", browser.Address.AbsolutePath);
            // "Remember" makes the authentication cookie persistent, so it has an expiry date.
            Assert.NotEqual(DateTime.MinValue, browser.Cookies.GetCookies(browser.Address).Cast<Cookie>().Single(c => c.Name == ".ASPXAUTH").Expires);

            browser.PostBack("SignOut=Sign out");
            Assert.Equal("/Login.aspx", browser.Address.AbsolutePath);
            Assert.Contains("signedout=1", browser.Address.Query);
            // After sign-out the cookie no longer lets the user in.
            Assert.Equal("/Login.aspx", browser.Get("Default.aspx").Address.AbsolutePath);

            browser = new Browser().SignIn("bob");
            // Without "Remember" the cookie has no expiry (MinValue).
            Assert.Equal(DateTime.MinValue, browser.Cookies.GetCookies(browser.Address).Cast<Cookie>().Single(c => c.Name == ".ASPXAUTH").Expires);
            browser.PostBack("SignInAgain=Sign in again");
            Assert.Equal("/Login.aspx", browser.Address.AbsolutePath);
        }

        [Fact]
        public void MessagesAreShownAndCleared()
        {
            // A blank name is rejected, and the message gets the "error" class.
            var browser = new Browser().Get("Login.aspx").PostBack("UserName= ", "SignIn=Sign in");
            Assert.Equal("Enter a user name.", browser.Text("Message"));
            Assert.Equal("error", browser.CssClass("Message"));

            // Colors=B selects the Blue item.
            browser.SignIn("ann").PostBack("Colors=B", "Greet=Greet");
            Assert.Equal("Favourite color: Blue", browser.Text("Message"));
            browser.PostBack("Clear=Clear");
            Assert.Equal(string.Empty, browser.Text("Message"));
        }

        [Fact]
        public void FilesAreSentAsAttachmentsWithTheirContentType()
        {
            var browser = new Browser().SignIn("ann");
            string page = browser.Html;
            // After a download, Html holds the file body instead of a page.
            browser.PostBack("DownloadBytes=Download bytes");
            Assert.Equal("attachment; filename=\"hello.txt\"", browser.Response.Content.Headers.ContentDisposition.ToString());
            Assert.Equal("text/plain", browser.Response.Content.Headers.ContentType.MediaType);
            Assert.Equal("Hello ann", browser.Html);

            // Default.aspx is loaded again because the last response was a file, and PostBack
            // needs a page.
            browser.Get("Default.aspx").PostBack("DownloadStream=Download a stream");
            Assert.Equal("application/pdf", browser.Response.Content.Headers.ContentType.MediaType);
            Assert.Equal("%PDF-1.4 report", browser.Html);

            browser.Get("Default.aspx").PostBack("DownloadFile=Download a file");
            Assert.Equal("attachment; filename=\"Notes.TXT\"", browser.Response.Content.Headers.ContentDisposition.ToString());
            Assert.Equal("text/plain", browser.Response.Content.Headers.ContentType.MediaType);
            Assert.Equal("Notes of the example site.\n", browser.Html);
        }

        [Fact]
        public void GridSortsByTheClickedColumnTogglingTheDirectionAndPages()
        {
            var browser = new Browser().SignIn("ann");
            // Three rows per page, in list order before any sort.
            Assert.Equal(new[] { "Dan", "Ann", "Eve" }, browser.FirstCells("People"));
            browser.PostBack("__EVENTTARGET=People", "__EVENTARGUMENT=Sort$Name");
            // The first sort on a column is ascending, so page one shows Ann, Bob and Cid.
            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, browser.FirstCells("People"));
            browser.PostBack("__EVENTTARGET=People", "__EVENTARGUMENT=Sort$Name");
            // Sorting the same column again reverses the order.
            Assert.Equal(new[] { "Eve", "Dan", "Cid" }, browser.FirstCells("People"));
            browser.PostBack("__EVENTTARGET=People", "__EVENTARGUMENT=Page$2");
            // Page 2 of the descending order holds the last two names.
            Assert.Equal(new[] { "Bob", "Ann" }, browser.FirstCells("People"));
            browser.PostBack("__EVENTTARGET=People", "__EVENTARGUMENT=Sort$Age");
            // Sorting by Age stays on page 2 and sorts ascending: Cid 19, Eve 25, Ann 30 fill page
            // one, so Dan 41 and Bob 52 remain.
            Assert.Equal(new[] { "Dan", "Bob" }, browser.FirstCells("People"));
        }

        [Fact]
        public void ListIsFilledWithTheEmptyItemFirst()
        {
            string html = new Browser().SignIn("ann").Html;
            Assert.Contains("<option value=\"\">(choose)</option>", html);
            // The empty "(choose)" item comes before the first color.
            Assert.True(html.IndexOf("(choose)") < html.IndexOf(">Red<"));
            Assert.Contains("<option value=\"R\">Red</option>", html);
        }

        [Fact]
        public void DownloadWithoutAFileNameThrows()
        {
            // A whitespace file name throws before anything is sent, so no request is needed.
            Assert.Throws<ArgumentNullException>(() => new PageBase().ShowFileDownloadDialog(" ", new byte[0]));
        }
    }
}
