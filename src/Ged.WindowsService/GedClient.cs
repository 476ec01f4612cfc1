/*
 * Downloads documents from a web document service into a local folder under generated file names,
 * and reads the service's account list and account details. Every request first ensures a sign-in
 * cookie through GetCookieIfNeeded, which calls Login only while the shared static cookie is null.
 * GetTypeDocAlphaExpert must run before GetDocuments, because DefineCodeDoc reads the type codes
 * it loads when naming each file. A failure inside GetDocuments clears the cookie, so the next
 * call signs in again.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Ged.WindowsService
{
    public class GedClient
    {
        /// <summary>
        /// Static, so every GedClient instance shares one sign-in, and IsConnected reports the same
        /// state for all of them.
        /// </summary>
        private static Cookie authCookie;
        private static string appPath = AppDomain.CurrentDomain.BaseDirectory;
        private static string typeDocAlphaFile = "AlphaExpert.Types.xml";

        public event EventHandler<EventArgs> ConnectionChanged;
        public string Email { get; set; }
        public string Password { get; set; }
        public string Account { get; set; }
        /// <summary>
        /// Paths are appended straight after this value, so the configured setting must end with a
        /// slash.
        /// </summary>
        private static string baseurl = System.Configuration.ConfigurationManager.AppSettings["baseurl"] ?? "https://documents.example/";
        public int Frequency { get; set; }
        public string PathOutput { get; set; }
        public string OutputFormat { get; set; }
        /// <summary>
        /// Holds the Id of the last document written by GetDocuments, so a caller can pass it as
        /// the next fromId.
        /// </summary>
        public long LastId { get; set; }
        public string typeAlpha_Galaxie { get; set; }
        public string typeAlpha_Mobile { get; set; }
        public string typeAlpha_Navigateur { get; set; }
        public string typeAlpha_Outlook { get; set; }
        public string typeAlpha_RendaTo { get; set; }

        public bool IsConnected => authCookie != null;

        public GedClient()
        {
            // Sets the protocol for the whole process, not only for this client, and each new
            // instance sets it again.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Reads the type codes from the XML file in the output folder, matching each &lt;type&gt;
        /// element by its exact text. Any code that is not found, or every code when the file is
        /// absent, becomes "99".
        /// </summary>
        public void GetTypeDocAlphaExpert()
        {
            typeAlpha_Galaxie = typeAlpha_Mobile = typeAlpha_Navigateur = typeAlpha_Outlook = typeAlpha_RendaTo = "99";
            if (File.Exists(Path.Combine(PathOutput, typeDocAlphaFile)))
            {
                // PathOutput must be set before this call, because Path.Combine throws on a null
                // path.
                XDocument doc = XDocument.Load(Path.Combine(PathOutput, typeDocAlphaFile));

                typeAlpha_Galaxie = doc.Root.Elements("type")
                        .Where(typeDoc => typeDoc.Value == "RendaTo Galaxie")
                        .Select(typeDoc => typeDoc.Attribute("id").Value)
                        .FirstOrDefault();

                typeAlpha_Mobile = doc.Root.Elements("type")
                       .Where(typeDoc => typeDoc.Value == "RendaTo Mobile")
                       .Select(typeDoc => typeDoc.Attribute("id").Value)
                       .FirstOrDefault();

                typeAlpha_Navigateur = doc.Root.Elements("type")
                       .Where(typeDoc => typeDoc.Value == "RendaTo Navigateur Web")
                       .Select(typeDoc => typeDoc.Attribute("id").Value)
                       .FirstOrDefault();

                typeAlpha_Outlook = doc.Root.Elements("type")
                       .Where(typeDoc => typeDoc.Value == "RendaTo Outlook")
                       .Select(typeDoc => typeDoc.Attribute("id").Value)
                       .FirstOrDefault();

                typeAlpha_RendaTo = doc.Root.Elements("type")
                       .Where(typeDoc => typeDoc.Value == "RendaTo.fr")
                       .Select(typeDoc => typeDoc.Attribute("id").Value)
                       .FirstOrDefault();

                // FirstOrDefault gives null when no element has the exact text, so these checks
                // put back the "99" that the lookups above overwrote.
                if (String.IsNullOrEmpty(typeAlpha_Galaxie))
                {
                    typeAlpha_Galaxie = "99";
                }

                if (String.IsNullOrEmpty(typeAlpha_Mobile))
                {
                    typeAlpha_Mobile = "99";
                }

                if (String.IsNullOrEmpty(typeAlpha_Navigateur))
                {
                    typeAlpha_Navigateur = "99";
                }

                if (String.IsNullOrEmpty(typeAlpha_Outlook))
                {
                    typeAlpha_Outlook = "99";
                }

                if (String.IsNullOrEmpty(typeAlpha_RendaTo))
                {
                    typeAlpha_RendaTo = "99";
                }
            }
        }

        /// <summary>
        /// Checks only whether a cookie exists, not whether the server still accepts it; a rejected
        /// cookie is cleared only when GetDocuments catches the failure and calls Logout.
        /// </summary>
        private async Task GetCookieIfNeeded()
        {
            if (authCookie == null)
            {
                await Login();
            }
        }

        public async Task Login()
        {
            // Cleared before anything else so that a sign-in that throws leaves the client
            // disconnected, and in that case ConnectionChanged is not raised.
            authCookie = null;

            string url = baseurl + "Account/AppLogin", data;
            // Serializes to {"Email":...,"Password":...,"typeConnection":"login"}, with the
            // property names taken from the anonymous type.
            var LoginContent = new { Email, Password ,typeConnection="login" };
            data = JsonConvert.SerializeObject(LoginContent);
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            // Uses the UTF-8 byte count, not the character count, so non-ASCII passwords still
            // give a correct length.
            request.ContentLength = buffer.Length;
            // HttpWebRequest fills response.Cookies only when a container is attached, so the
            // cookie read below depends on this line.
            request.CookieContainer = new CookieContainer();

            using (var stream = request.GetRequestStream())
            {
                await stream.WriteAsync(buffer, 0, buffer.Length);
            }

            // Stays null when the response has no .ASPXAUTH cookie, which makes the next call try
            // to sign in again. The response is closed so that its connection serves the next call.
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                authCookie = response.Cookies[".ASPXAUTH"];
            }
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Logout()
        {
            // Clears only the local cookie and sends nothing to the server.
            authCookie = null;
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task GetDocuments(string fromId, string pathDest)
        {
            // Sign-in runs outside the try, so a failed login reaches the caller instead of being
            // logged here.
            await GetCookieIfNeeded();

            string url = baseurl + Account + "/DocumentList?isInFolderAndNotCupBoard=true&fromId=" + fromId + "&noPage=true&order=Id";
            var jsonString = "";
            try
            {
                using (var client = new WebClient())
                {
                    // If sign-in produced no cookie, authCookie is null here, the call throws
                    // inside the try, and the catch logs it and logs out.
                    client.Headers.Add(HttpRequestHeader.Cookie, authCookie.ToString());
                    client.Headers.Add("Content-Type", "application/json");

                    var data = client.DownloadString(url);
                    jsonString = data;
                    dynamic json = JsonConvert.DeserializeObject(data);

                    // At most 50 documents are handled per call; later ones come on a following
                    // call that starts from LastId.
                    int nbFiles = Math.Min(Convert.ToInt32(json.NbDocuments.Value), 50);
                    int fileCount = 1;

                    for (int i = 0; i < nbFiles; i++)
                    {
                        long idDoc = json.Documents[i].Id.Value;
                        string name = json.Documents[i].Name.Value;

                        string origine = json.Documents[i].Origin.Value;

                        string dossier = json.Documents[i].Dossier.Name.Value;

                        // Removes the characters that Windows forbids in file names; only the
                        // extension of the name is used in the output file name.
                        name = name.Replace(@"\", "").Replace("/", "").Replace(":", "").Replace("*", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("?", "");
                        dossier = dossier.Replace(@"\", "").Replace("/", "").Replace(":", "").Replace("*", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("?", "");

                        using (var requestDoc = new WebClient())
                        {
                            string urlDoc = baseurl + Account + "/Download?documentId=" + idDoc;
                            requestDoc.Headers.Add(HttpRequestHeader.Cookie, authCookie.ToString());

                            string DateDoc = "";

                            // For this exact format, seconds are replaced by a two-digit counter
                            // that starts at 1 on each call: "yyyyMMddHHmm" plus "01", "02" and so
                            // on. This keeps names distinct within one minute, and the 50-file cap
                            // keeps the counter at two digits.
                            if (OutputFormat == "yyyyMMddHHmmss")
                            {
                                string OutputFormatNoSeconds = OutputFormat.Replace("ss", "");
                                DateDoc = DateTime.Now.ToString(OutputFormatNoSeconds) + fileCount++.ToString("D2");
                            }
                            else
                            {
                                // With any other format, documents saved within the same time unit
                                // get the same name, and a later download replaces the earlier
                                // file.
                                DateDoc = DateTime.Now.ToString(OutputFormat);
                            }

                            string typeDoc = DefineCodeDoc(origine);

                            // For example, folder "Client A", origin "Chrome" and name
                            // "invoice.pdf" give "AlphaExp.<date>.Client A.<browser code>.pdf".
                            string resDoc = string.Format("AlphaExp.{0}.{1}.{2}{3}", DateDoc, dossier, typeDoc, Path.GetExtension(name));

                            requestDoc.DownloadFile(urlDoc, Path.Combine(pathDest, resDoc));
                        }

                        // Set only after the file is written, so after a failure partway through
                        // the loop it points at the last document saved.
                        LastId = idDoc;
                    }
                }
            }
            catch (Exception e)
            {
                var tools = new Tools();
                tools.LogMessageToFile(e.Message);
                // The raw response is logged as well, so a reply with an unexpected shape can be
                // inspected; it is empty if the list download itself failed.
                tools.LogMessageToFile("JSON - " + jsonString);

                // Forces a fresh sign-in on the next call, whatever the cause of the error.
                Logout();
            }
        }

        public async Task<IEnumerable<string>> GetAccounts()
        {
            await GetCookieIfNeeded();
            string url = baseurl + "TApi/AccountList";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = new CookieContainer();
            // Unlike GetDocuments, this method does not catch errors; a null cookie or a failed
            // request propagates to the caller.
            request.CookieContainer.Add(authCookie);
            using (WebResponse response = await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string returnVal = await reader.ReadToEndAsync();
                return JsonConvert.DeserializeObject<string[]>(returnVal);
            }
        }

        public async Task<AccountInfo> GetAccountInfo()
        {
            await GetCookieIfNeeded();
            // Account is inserted into the query string without URL encoding.
            string url = $"{baseurl}TApi/AccountInfo?account={Account}";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = new CookieContainer();
            request.CookieContainer.Add(authCookie);
            using (WebResponse response = await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string returnVal = await reader.ReadToEndAsync();
                return JsonConvert.DeserializeObject<AccountInfo>(returnVal);
            }
        }

        /// <summary>
        /// Maps the document origin to a type code from the XML table; an unknown origin falls back
        /// to the RendaTo.fr code.
        /// </summary>
        private string DefineCodeDoc(string origine)
        {
            // Stays null until GetTypeDocAlphaExpert has run; string.Format then writes an empty
            // type segment into the file name.
            string codeDoc = typeAlpha_RendaTo;

            switch (origine)
            {
                case "RENDATO.Mobile": codeDoc = typeAlpha_Mobile; break;
                case "Web": codeDoc = typeAlpha_RendaTo; break;
                case "Galaxie": codeDoc = typeAlpha_Galaxie; break;
                case "Outlook": codeDoc = typeAlpha_Outlook; break;
                case "Chrome": codeDoc = typeAlpha_Navigateur; break;
            }

            return codeDoc;
        }
    }
}
