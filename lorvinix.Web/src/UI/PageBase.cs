/*
 * Gives pages a shared set of helpers: typed reads and writes of ViewState and Session entries,
 * forms-authentication redirects, label messages, and sending a file to the browser as an
 * attachment. The three download overloads all end in the byte-array one, which replaces the whole
 * response with the file and then ends it, so each must be the last thing a request does.
 */
using System;
using System.IO;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace lorvinix.Web.UI
{
    public class PageBase : Page
    {
        #region Session and ViewState management

        /// <summary>
        /// A missing or null entry gives default(T), so a value type reads as zero or false; an
        /// entry of another type makes the cast throw InvalidCastException.
        /// </summary>
        public T GetFromViewState<T>(string name)
        {
            if (ViewState[name] == null) { return default(T); }
            return (T)ViewState[name];
        }

        public void SetToViewState<T>(string name, T value)
        {
            if (ViewState[name] == null) { ViewState.Add(name, value); }
            else { ViewState[name] = value; }
        }

        public T GetFromSession<T>(string name)
        {
            if (Session[name] == null) { return default(T); }
            return (T)Session[name];
        }

        public void SetToSession<T>(string name, T value)
        {
            if (Session[name] == null) { Session.Add(name, value); }
            else { Session[name] = value; }
        }

        #endregion

        #region Redirect Managment

        public void SetAuthenticatedUserCookieAndRedirectToDefaultPage(string username)
        {
            SetAuthenticatedUserCookieAndRedirectToDefaultPage(username, true);
        }
        /// <summary>
        /// RedirectFromLoginPage writes the forms-authentication ticket cookie for username and
        /// redirects to the return URL in the query string, or else to the configured default page;
        /// the one-argument overload passes true, so that cookie outlives the browser session.
        /// </summary>
        public void SetAuthenticatedUserCookieAndRedirectToDefaultPage(string username, bool persistentCookie)
        {
            FormsAuthentication.RedirectFromLoginPage(username, persistentCookie);
        }

        public void RedirectsToLoginPage()
        {
            FormsAuthentication.RedirectToLoginPage();
        }
        public void RedirectsToLoginPage(string extraQueryString)
        {
            FormsAuthentication.RedirectToLoginPage(extraQueryString);
        }

        #endregion

        #region Messages Management

        public void ShowMessage(Label label, string message)
        {
            ShowMessage(label, message, null);
        }

        /// <summary>
        /// A null or blank cssClass leaves the label's current CssClass in place, so only the text
        /// changes.
        /// </summary>
        public void ShowMessage(Label label, string message, string cssClass)
        {
            if (label == null)
            {
                throw new ArgumentNullException("label");
            }
            if (!String.IsNullOrWhiteSpace(cssClass))
            {
                label.CssClass = cssClass;
            }
            label.Text = message;
        }

        public void ClearMessage(Label label)
        {
            if (label == null)
            {
                throw new ArgumentNullException("label");
            }
            label.Text = String.Empty;
        }

        /// <summary>
        /// Disposing the BinaryReader also closes fileStream, so the caller hands over the stream
        /// and must not use it afterwards.
        /// </summary>
        public void ShowFileDownloadDialog(string fileName, Stream fileStream)
        {
            // The cast to int limits this path to streams under 2 GB; the byte count comes from
            // Length, so the stream must be seekable.
            int intLength = (int)fileStream.Length;
            byte[] bytFileData;
            using (BinaryReader brFileReader = new BinaryReader(fileStream))
            {
                // ReadBytes reads until it has intLength bytes or the stream ends, since a single
                // Read call may return fewer bytes than requested.
                bytFileData = brFileReader.ReadBytes(intLength);
            }

            ShowFileDownloadDialog(fileName, bytFileData);
        }
        public void ShowFileDownloadDialog(string fileName, string path)
        {
            int intLength = 0;
            byte[] bytFileData = new byte[0];

            // The file is read fully into memory and closed before the response is written.
            using (FileStream fs = File.OpenRead(path))
            {
                intLength = (int)fs.Length;

                // As with the stream overload, ReadBytes reads until all intLength bytes are in.
                bytFileData = new BinaryReader(fs).ReadBytes(intLength);
            }

            ShowFileDownloadDialog(fileName, bytFileData);
        }

        public void ShowFileDownloadDialog(string fileName, byte[] fileBytes)
        {
            if (String.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException("filename");
            }

            // Clear drops any page output buffered so far, so the response body holds only the
            // file bytes.
            Response.Clear();
            // The file name is quoted, so names with spaces or semicolons reach the browser whole.
            Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
            Response.AddHeader("Content-Length", fileBytes.Length.ToString());
            Response.ContentType = MimeTypes.GetFileMimeType(fileName);
            Response.BinaryWrite(fileBytes);
            // Response.End stops the request by throwing ThreadAbortException, so code after any
            // download call in the page does not run.
            Response.End();
        }

        #endregion
    }
}
