/*
 * Talks to a realm's web endpoints to fetch launcher settings, log a user in, check local game
 * files against a CDN manifest, and then delete or download files to match it. GetLauncherInfo
 * fills the realm's name, CDN, site and cookie-domain fields when its request completes. Login
 * depends on those fields and records the user level, which VerifyFiles reads when deciding which
 * files to keep. VerifyFiles appends work to filesToUpdate and adds to totalBytes. UpdateFiles
 * consumes that list, deleting files synchronously and then downloading one file at a time through
 * WebClient events, reporting through currentBytes, downloadInProgress and downloadSuccessful.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Launcher
{
    class QuakeLiveAPI
    {
        // User login info
        public Boolean isLoggedIn = false;
        /// <summary>
        /// Filled from the USERNAME field of the login response.
        /// </summary>
        public String gt_user;
        /// <summary>
        /// Filled from the XAID field of the login response, not from the password the user typed.
        /// </summary>
        public String gt_pass;
        /// <summary>
        /// Compared with "standard" in VerifyFiles to decide whether extended-group files are
        /// removed.
        /// </summary>
        public String userLevel;

        // Cookie container (so we can store the authentication session etc)
        public CookieContainer cookieContainer = new CookieContainer();

        // The string that should be set in the client on login
        public string sessionId = "";
        /// <summary>
        /// Set only when Login runs with remember true: the two autologin cookies joined with ", ",
        /// which CookieContainer.SetCookies can parse again when the string is passed to
        /// Login(string).
        /// </summary>
        public string autologinCookies = "";

        // Host configurations
        public SiteConfiguration realm = new SiteConfiguration();

        // Pass a url to attempt to get launcher config
        public QuakeLiveAPI(string secureSiteUrl)
        {
		    // Replaces the process-wide ServicePointManager callback, so the check applies to
		    // every HTTPS request in the application, not just this instance.
		    ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
			// Only the secure URL is known at this point; the other realm fields stay unset until
			// GetLauncherInfo completes successfully.
			this.realm.secureSiteUrl = secureSiteUrl;
        }

		// Pass a realm configuration object to manually set the endpoints to a specific realm
		public QuakeLiveAPI(SiteConfiguration realm)
        {
		    ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
			// The caller's object is stored as is, so it must already hold the endpoints and
			// cookie settings that Login and VerifyFiles read.
			this.realm = realm;
        }

		private bool ValidateCertificate(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
		    // Accepts a certificate only when the framework reported no policy errors; any name
		    // mismatch, chain error or missing certificate rejects the connection.
		    return sslPolicyErrors == SslPolicyErrors.None;
		}

        /// <summary>
        /// Returns immediately; the result arrives through the DownloadStringCompleted handlers.
        /// </summary>
        public void GetLauncherInfo(DownloadStringCompletedEventHandler complete_callback)
        {
            WebClient launcherInfo = new WebClient();
			launcherInfo.Proxy = null;
            // Multicast handlers run in subscription order, so the realm fields are filled before
            // complete_callback runs.
            launcherInfo.DownloadStringCompleted += new DownloadStringCompletedEventHandler(launcherInfo_DownloadStringCompleted);
            launcherInfo.DownloadStringCompleted += complete_callback;

            launcherInfo.DownloadStringAsync(new Uri(this.realm.secureSiteUrl + "/launcher/info?version=" + Assembly.GetExecutingAssembly().GetName().Version));
        }

        void launcherInfo_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // realm.valid is left as it was, and the caller's callback still fires, so the caller
            // has to inspect e.Error or realm.valid itself.
            if (e.Cancelled || e.Error != null)
            {
                Console.WriteLine("API: Got e.Cancelled or e.Error on launcher news");
                if (e.Error != null) { Console.WriteLine(e.ToString()); }
                return;
            }

            try
            {
                // A missing key makes the indexer return null and the following ToString throw;
                // that lands in the catch below with realm.valid still unset.
                JObject launcherInfo = JObject.Parse(e.Result);
                this.realm.name = launcherInfo["REALM"].ToString();
                this.realm.cdnUrl = launcherInfo["CDN_URL"].ToString();
                this.realm.siteUrl = launcherInfo["WEB_URL"].ToString();

                // In Mono, it's apparently impossible to set cookies to a custom domain, even if it's manually spelled out to be a domain with TLD intact.
                this.realm.cookieDomain = Type.GetType("Mono.Runtime") != null ? launcherInfo["COOKIE_DOMAIN"].ToString() : realm.secureSiteUrl;  

                // Reached only after every assignment above succeeded, so true means the fields
                // are populated.
                this.realm.valid = true;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the caller can detect them only through
                // realm.valid.
                Console.WriteLine("API: Failed to parse launcher info.");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Blocks on the network and throws on transport failure, an unparseable response, a
        /// nonzero ECODE or LOGGED_IN not being true. It needs realm.secureSiteUrl, cookieDomain
        /// and name to be set first.
        /// </summary>
        public void Login(string email, string password, bool remember)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.realm.secureSiteUrl + "/launcher/login");
            // The shared container keeps the session and autologin cookies set by the response so
            // they can be read below and sent with later requests.
            request.CookieContainer = cookieContainer;
            request.Method = "POST";

            // EscapeDataString percent-encodes separators inside values, e.g. an email "a&b"
            // becomes "a%26b", so the form fields cannot run into each other; r is "1" or "0".
            string postData = "email=" + Uri.EscapeDataString(email) + "&pass=" + Uri.EscapeDataString(password) + "&r=" + (remember ? "1" : "0") + "&version=" + Assembly.GetExecutingAssembly().GetName().Version;
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            request.ContentType = "application/x-www-form-urlencoded";
            // The length is counted in UTF-8 bytes, which differs from the character count for
            // non-ASCII input.
            request.ContentLength = byteArray.Length;

            Stream dataStream = request.GetRequestStream();
            dataStream.Write(byteArray, 0, byteArray.Length);
            // Closing the request stream finishes the body before GetResponse sends the request.
            dataStream.Close();

            // Send request and grab response
            WebResponse response = request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);
            string userData = reader.ReadToEnd();
            response.Close();

            try
            {
                // Stored in a field, so the full parsed response stays available to callers after
                // login.
                userInfo = JObject.Parse(userData);
            }
            catch (Exception ex)
            {
                Console.WriteLine("API: Failed to load userdata");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);

                // The parse details go only to the console; the caller receives a generic message.
                throw new Exception("Failed to load user data.");
            }

            // An absent ECODE or "0" counts as success; any other code turns the server's MSG text
            // into the exception message.
            if (userInfo["ECODE"] != null && userInfo["ECODE"].ToString() != "0")
            {
                throw new Exception(userInfo["MSG"].ToString());
            }

            // A missing LOGGED_IN counts as false.
            isLoggedIn = userInfo["LOGGED_IN"] != null && (Boolean)userInfo["LOGGED_IN"];

            if (!isLoggedIn)
            {
                throw new Exception("Could not complete login for unknown reason");
            }

            this.gt_user = userInfo["USERNAME"].ToString();
            this.gt_pass = userInfo["XAID"].ToString();
            this.userLevel = userInfo["LEVEL"].ToString();

            // The cookie name is the realm name plus "_sess", e.g. realm "abc" gives "abc_sess";
            // if that cookie is absent the indexer returns null and ToString throws out of Login.
            this.sessionId = cookieContainer.GetCookies(new System.Uri(this.realm.cookieDomain))[this.realm.name + "_sess"].ToString();

            if (remember)
            {
                //Track the autologin cookie as well, which was previously only added at the login response point.
                string enc_login = cookieContainer.GetCookies(new System.Uri(this.realm.cookieDomain))[this.realm.name + "_alu"].ToString();
                // The "_alu" and "_alp" cookies are read the same way and throw the same way if
                // absent.
                string enc_pass = cookieContainer.GetCookies(new System.Uri(this.realm.cookieDomain))[this.realm.name + "_alp"].ToString();
                this.autologinCookies = enc_login + ", " + enc_pass;
            }
        }

        /// <summary>
        /// Loads a saved cookie string, such as autologinCookies, into the container and then posts
        /// empty credentials with remember on, relying on the stored cookies to identify the user.
        /// </summary>
        public void Login(string sessionId)
        {
            cookieContainer.SetCookies(new System.Uri(this.realm.secureSiteUrl), sessionId);
            Login("", "", true);
        }

        /// <summary>
        /// True while the download chain is running; cleared when it finishes or at the first
        /// failure.
        /// </summary>
        public bool downloadInProgress;
        /// <summary>
        /// Only meaningful once downloadInProgress is false.
        /// </summary>
        public bool downloadSuccessful;
        public JObject userInfo;

        public string enginePath = "";
        public string mediaPath = "";

        /// <summary>
        /// BytesReceived at the previous progress event for the current file, so the next event
        /// adds only the difference.
        /// </summary>
        private long lastBytes;
        /// <summary>
        /// Running total across all downloads, for comparison with totalBytes.
        /// </summary>
        public long currentBytes;
        /// <summary>
        /// Sum of manifest sizes of files marked missing or outdated; deletions add nothing.
        /// </summary>
        public long totalBytes;
        /// <summary>
        /// Index into filesToUpdate of the file being downloaded; advanced only after a successful
        /// move.
        /// </summary>
        public int currentFileIndex;

        /// <summary>
        /// Blocks while it downloads the manifest and hashes each local file. It appends to
        /// filesToUpdate without clearing it, and relies on userLevel from Login.
        /// </summary>
        public void VerifyFiles(string enginePath, string mediaPath)
        {
            this.mediaPath = mediaPath;
            this.enginePath = enginePath;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.realm.cdnUrl + "/game/manifest.json");
            WebResponse response = request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(responseStream);

            JObject manifest = JObject.Parse(reader.ReadToEnd());
            response.Close();
            reader.Close();

            // Bare file names of the accepted manifest entries, used later as the whitelist of
            // names; directories are not compared.
            List<string> mediaFiles = new List<string>();

            IEnumerable<JToken> fileList = manifest["files"].Children();
            foreach (JToken file in fileList)
            {
                bool allowUpdate = true;
                bool engineFile = false;

                //Only add extended files if our user is donator
                if (userLevel == "standard")
                {
                    // For "standard" users, an entry in the id_extended group is queued for
                    // deletion instead of being updated.
                    foreach (JToken gr_id in file["groups"])
                    {
                        if(gr_id.ToString() == "id_extended")
                        {
                            allowUpdate = false;
                            break;
                        }
                    }
                }

                //Check if it's an engine file
                foreach (JToken gr_id in file["groups"])
                {
                    // Membership in id_engine selects enginePath as the base folder; every other
                    // entry uses mediaPath.
                    if (gr_id.ToString() == "id_engine")
                    {
                        engineFile = true;
                        break;
                    }
                }
                
                //Convert manifest data into UpdateOperation class
                string localPath = (engineFile ? this.enginePath : this.mediaPath) + "\\" + (file["dir"].ToString().Length > 0 ? file["dir"].ToString() + "\\" : "") + file["local"];
                // Rejects entries whose dir or local would resolve outside the base folder, e.g.
                // local "..\\..\\x.dll"; such entries are not whitelisted either.
                if (!IsWithinFolder(engineFile ? this.enginePath : this.mediaPath, localPath))
                {
                    Console.WriteLine("Skipping manifest entry outside of game folder: " + file["local"]);
                    continue;
                }
                mediaFiles.Add(file["local"].ToString());
                UpdateOperation uo = new UpdateOperation();

                if (allowUpdate)
                {
                    uo.Update = true;
                    // Local carries a leading backslash and the dir, so base plus Local is the
                    // full path, e.g. dir "baseq3" and local "x.bin" give "\\baseq3\\x.bin".
                    uo.Local = "\\" + (file["dir"].ToString().Length > 0 ? file["dir"].ToString() + "\\" : "") + file["local"].ToString();
                    uo.Directory = file["dir"].ToString();
                    uo.Source = file["source"].ToString();
                    uo.IsEngineFile = engineFile;
                }
                else {
                    //Mark non-donator-files for deletion
                    uo.Delete = true;
                    uo.Local = file["local"].ToString();
                    // Deletions keep the bare name in Local and wrap Directory in backslashes;
                    // they are queued whether or not the file exists, and UpdateFiles checks that.
                    uo.Directory = file["dir"].ToString().Length > 0 ? "\\" + file["dir"].ToString() + "\\" : "";
                    this.filesToUpdate.Add(uo);
                    // Skips the existence and checksum checks, so deletions never count toward
                    // totalBytes.
                    continue;
                }

                //Check if file exist
                if (!System.IO.File.Exists(localPath))
                {
                    Console.WriteLine("Marking non-existant file for update: " + uo.Local + " (" + file["size"] + " bytes)");
                    this.filesToUpdate.Add(uo);
                    // The explicit cast requires size to be a number, or a string that parses as
                    // one.
                    this.totalBytes += (long)file["size"];
                }
                else
                {
                    //Check file checksum to find outdated files
                    var stream = new System.IO.BufferedStream(System.IO.File.OpenRead(localPath), 1048576);

                    // Reads the whole file through a 1 MiB buffer.
                    MD5 md5 = MD5.Create();
                    byte[] hash = md5.ComputeHash(stream);

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("X2"));
                    }
                    stream.Close();

                    // X2 produces uppercase hex, e.g. byte 0xAB gives "AB"; lowercasing both sides
                    // makes the comparison case-insensitive.
                    string checkSum = sb.ToString().ToLower();

                    if (checkSum != file["chksum"].ToString().ToLower())
                    {
                        Console.WriteLine("Marking outdated file for update: " + uo.Local + " (" + file["size"] + " bytes)");
                        this.filesToUpdate.Add(uo);
                        this.totalBytes += (long)file["size"];
                    }
                }

                
            }

            //Look for files that shouldn't be there
            string[] files;

            // Only top-level files are scanned; baseq3 is optional, but Directory.GetFiles throws
            // if enginePath does not exist.
            if (Directory.Exists(this.mediaPath + "\\baseq3\\"))
            {
                files = Directory.GetFiles(this.mediaPath + "\\baseq3\\");
                ValidFileLoop(files, mediaFiles);
            }
            
            files = Directory.GetFiles(this.enginePath);
            ValidFileLoop(files, mediaFiles);
        }

        /// <summary>
        /// Appends a separator to the root so "C:\\game" does not accept "C:\\gamefiles\\x"; an
        /// empty base falls back to the separator alone, and invalid paths return false.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            try
            {
                string root = Path.GetFullPath(baseFolder.Length > 0 ? baseFolder : Path.DirectorySeparatorChar.ToString()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        void ValidFileLoop(string[] files, List<string> validFiles)
        {
            foreach (string file in files)
            {
                // Files with these extensions are never queued; the regex is case-sensitive, so
                // ".PAK" is not exempt. For example, "notes.txt" whose name is not whitelisted is
                // queued for deletion.
                if (!Regex.IsMatch(Path.GetExtension(file), @"^\.(log|dmp|pak|cfg)$"))
                {
                    if (!validFiles.Contains(Path.GetFileName(file)))
                    {
                        UpdateOperation uo = new UpdateOperation();
                        uo.Delete = true;
                        uo.Local = Path.GetFileName(file);
                        // A file is classed as an engine file when its path contains enginePath,
                        // and Directory takes the form UpdateFiles expects for deletions.
                        uo.IsEngineFile = file.Contains(this.enginePath);
                        uo.Directory = uo.IsEngineFile ? "" : "\\baseq3\\";

                        Console.WriteLine("Marking extra file for delete: " + uo.Local);
                        this.filesToUpdate.Add(uo);
                    }

                    
                }
            }
        }

        /// <summary>
        /// Filled by VerifyFiles, then replaced by UpdateFiles with only the Update operations,
        /// which currentFileIndex indexes.
        /// </summary>
        public List<UpdateOperation> filesToUpdate = new List<UpdateOperation>();
        
        /// <summary>
        /// Deletes files synchronously, then starts the asynchronous download chain and returns;
        /// completion is signalled only through the status fields.
        /// </summary>
        public void UpdateFiles(DownloadProgressChangedEventHandler progress_callback)
        {
            List<UpdateOperation> updates = new List<UpdateOperation>();

            //Delete extra files and otherwise keep only update operations
            foreach (UpdateOperation file in this.filesToUpdate)
            {
                // Deletion errors are logged and the loop continues with the next entry.
                var fullPath = (file.IsEngineFile ? this.enginePath : this.mediaPath) + (file.Directory.Length > 0 ? file.Directory + "\\" : "") + file.Local;

                if (file.Delete && File.Exists(fullPath))
                {
                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("API: Failed to delete extra file.");
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                }

                // VerifyFiles and ValidFileLoop set either Update or Delete on each operation, so
                // only downloads survive into the new list.
                if (file.Update) {
                    Console.WriteLine("Adding file back to update list: " + file.Local);
                    updates.Add(file);
                }
            }

            this.filesToUpdate = updates;

            // With nothing to download, both flags are set at once and progress_callback is never
            // called.
            if (updates.Count == 0)
            {
                this.downloadInProgress = false;
                this.downloadSuccessful = true;
                return;
            }

            // One WebClient is reused for every file; the internal progress handler is attached
            // first, so currentBytes is already updated when progress_callback runs.
            WebClient downloader = new WebClient();
			downloader.Proxy = null;
            downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.downloader_DownloadProgressChanged);
            downloader.DownloadFileCompleted += new AsyncCompletedEventHandler(this.downloader_DownloadFileCompleted);
            downloader.DownloadProgressChanged += progress_callback;

            // Starts at currentFileIndex; the completion handler advances the index and starts the
            // next file.
            this.DownloadFile(downloader, this.filesToUpdate[this.currentFileIndex]);
        }

        private void DownloadFile(WebClient client, UpdateOperation file)
        {
            this.downloadInProgress = true;

            Uri url = new Uri(this.realm.cdnUrl + "/" + file.Source);
            // The folder is created first, because the download does not create missing
            // directories.
            string directory = Path.Combine(file.IsEngineFile ? this.enginePath : this.mediaPath, file.Directory);

            Console.WriteLine("Downloading: " + url + " to directory: " + directory);

            if (!Directory.Exists(directory)) {
                Console.WriteLine("Creating directory: " + directory);
                Directory.CreateDirectory(directory);
            }

            // Downloads to a ".tmp" file next to the target, so the old file stays in place until
            // the transfer succeeds.
            client.DownloadFileAsync(url, (file.IsEngineFile ? this.enginePath : this.mediaPath) + file.Local + ".tmp");
        }

        void downloader_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failure stops the chain; the remaining files are not attempted and
            // currentFileIndex stays on the failing entry.
            if (e.Cancelled || e.Error != null)
            {
                Console.WriteLine("Got e.Cancelled or e.Error on download file complete");
                if (e.Error != null) { Console.WriteLine(e.ToString()); }
                this.downloadSuccessful = false;
                this.downloadInProgress = false;
                return;
            }

            //Move tmp file
            UpdateOperation file = this.filesToUpdate[this.currentFileIndex];
            try
            {
                string fullPath = (file.IsEngineFile ? this.enginePath : this.mediaPath) + file.Local;
                // File.Delete does not throw for a missing file, and the target must be gone
                // before File.Move, which fails when the destination exists.
                System.IO.File.Delete(fullPath);
                System.IO.File.Move(fullPath + ".tmp", fullPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("API: Failed to move downloaded file:");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                this.downloadSuccessful = false;
                this.downloadInProgress = false;
                return;
            }


            this.currentFileIndex++;

            if (this.filesToUpdate.Count != this.currentFileIndex)
            {
                // BytesReceived restarts at zero for each file, so the baseline is reset before
                // the next download.
                this.lastBytes = 0;
                this.DownloadFile((sender as WebClient), this.filesToUpdate[this.currentFileIndex]);
            }
            else
            {
                this.downloadSuccessful = true;
                this.downloadInProgress = false;
            }
            
        }

        private void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // E.g. events reporting 100 and then 250 bytes add 100 and then 150 to currentBytes.
            this.currentBytes += e.BytesReceived - this.lastBytes;
            this.lastBytes = e.BytesReceived;
        }
    }
}
