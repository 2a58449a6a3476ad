/*
 * Test client with state: Send stores the last Response and its Html, and every reading method and
 * PostBack works on that stored page. A page must therefore be loaded before PostBack or Text is
 * called. Cookies live in one container shared by all requests of this Browser, so the sign-in and
 * session carry over while a new Browser starts signed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace lorvinix.Web.Tests
{
    /// <summary>
    /// Uses the example site as a browser does: GET, then postbacks carrying the page's hidden
    /// fields, its fields and the cookies. The site is served on 127.0.0.1:18080 by the README's
    /// test command.
    /// </summary>
    internal class Browser
    {
        private static readonly Uri Site = new Uri("http://127.0.0.1:18080/");
        private readonly HttpClient _client;

        public Browser()
        {
            // Property initializers run before the constructor body, so Cookies already exists
            // when it is handed to the handler.
            _client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies });
        }

        public CookieContainer Cookies { get; } = new CookieContainer();
        public HttpResponseMessage Response { get; private set; }
        public string Html { get; private set; }
        /// <summary>
        /// The handler follows redirects, so the request on the response is the last one sent, and
        /// this gives the final address.
        /// </summary>
        public Uri Address { get { return Response.RequestMessage.RequestUri; } }

        public Browser Get(string path)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, new Uri(Site, path)));
        }

        public Browser SignIn(string userName)
        {
            // A new Browser is not signed in, so Default.aspx redirects to the login page, whose
            // form is then posted.
            return Get("Default.aspx").PostBack("UserName=" + userName, "SignIn=Sign in");
        }

        /// <summary>
        /// Posts the form back; each "name=value" given is what the user typed, chose or clicked.
        /// </summary>
        public Browser PostBack(params string[] changes)
        {
            var form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(Html, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type");
                // Unchecked boxes and buttons are left out, as in a browser. A button counts only
                // when it is named in changes.
                if (type == "hidden" || type == "text" || (type == "checkbox" && input.Value.Contains("checked")))
                {
                    // A checked box without a value attribute sends "on".
                    form[Attribute(input.Value, "name")] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : string.Empty);
                }
            }
            foreach (Match select in Regex.Matches(Html, "<select name=\"([^\"]*)\".*?</select>", RegexOptions.Singleline))
            {
                Match selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                // With no option marked selected, the first option's value is sent.
                form[select.Groups[1].Value] = selected.Success ? selected.Groups[1].Value : Regex.Match(select.Value, "<option[^>]* value=\"([^\"]*)\"").Groups[1].Value;
            }
            foreach (string change in changes)
            {
                // The split stops at the first '=', so a value may itself contain '='.
                string[] parts = change.Split(new[] { '=' }, 2);
                form[parts[0]] = parts[1];
            }
            // The action is HTML-encoded in the page and may be relative, so it is decoded and
            // resolved against the current address.
            string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
            return Send(new HttpRequestMessage(HttpMethod.Post, new Uri(Address, action)) { Content = new FormUrlEncodedContent(form) });
        }

        public string Text(string id)
        {
            // Gives an empty string when the span is missing.
            return WebUtility.HtmlDecode(Regex.Match(Html, "<span id=\"" + id + "\"[^>]*>(.*?)</span>").Groups[1].Value);
        }

        public string CssClass(string id)
        {
            return Attribute(Regex.Match(Html, "<span id=\"" + id + "\"[^>]*>").Value, "class");
        }

        /// <summary>
        /// The first cell of each data row of the grid.
        /// </summary>
        public List<string> FirstCells(string gridId)
        {
            string grid = Regex.Match(Html, "<table[^>]*id=\"" + gridId + "\".*?</table>", RegexOptions.Singleline).Value;
            // Header cells are th elements, so they never match. A row whose first cell starts
            // with a tag, such as a pager row holding a table, is dropped.
            return Regex.Matches(grid, "<tr>\\s*<td>(.*?)</td>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).Where(c => !c.StartsWith("<")).ToList();
        }

        private Browser Send(HttpRequestMessage request)
        {
            // Blocks on the task, so each call returns only once the whole body has been read.
            Response = _client.SendAsync(request).Result;
            Html = Response.Content.ReadAsStringAsync().Result;
            return this;
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space stops the name from matching the end of a longer attribute name. A
            // missing attribute gives null, unlike an empty value, which gives an empty string.
            Match value = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
        }
    }
}
