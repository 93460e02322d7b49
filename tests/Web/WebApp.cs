/*
 * Starts the web application once for the Web test collection and hands it to each class in that
 * collection as a fixture. The constructor runs start.sh on a free port with its own run folder
 * and reads the URL from the script's output. It polls until the home page answers OK, then
 * creates the administrator and the application roles through the Setup screens. The helpers build
 * clients that keep cookies and send GET or url-encoded form POST requests. Dispose stops the
 * script and removes the run folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

// One test class at a time: Mono 6.8 crashed natively (the test host ended) while several test methods were
// being invoked at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quaneLin.Tests.Web
{
    /// <summary>
    /// The web application started by start.sh on free ports in a temporary run folder, with the
    /// first administrator and the application roles set up through the Setup screens.
    /// </summary>
    public class WebApp : IDisposable
    {
        /// <summary>
        /// Credentials of the administrator created during setup, which the tests use to log on.
        /// </summary>
        public const string Admin = "admin", AdminPassword = "admin-pw1";
        /// <summary>The repository's root folder (the tests run in tests/bin/Debug/net48).</summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A unique run folder, handed to start.sh as BRALEVIA_RUN and deleted in Dispose.
        /// </summary>
        public readonly string Run = Path.Combine(Path.GetTempPath(), "bralevia_" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>
        /// The pages returned by the two setup requests, kept so tests can inspect them.
        /// </summary>
        public readonly string SetupAdminPage, SetupRolesPage;
        readonly Process process;

        public WebApp()
        {
            // The script path is quoted so that a root folder containing spaces still works.
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "start.sh") + "\" " + FreePort())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["BRALEVIA_RUN"] = Run;
            process = Process.Start(info);
            // Standard error is read and discarded so the child process cannot block on a full
            // pipe.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            string line;
            // Skips output lines until one starts with "bralevia: ". Its second space-separated
            // word is the URL, stored without a trailing slash so paths can be appended.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("bralevia: ")) { }
            // If standard output ends before that line arrives, the script has exited.
            if (line == null) throw new Exception("start.sh ended without starting");
            Url = line.Split(' ')[1].TrimEnd('/');
            // The first request compiles the views under Mono.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var client = Client())
                        if (client.GetAsync(Url + "/").Result.StatusCode == HttpStatusCode.OK) break;
                }
                catch (AggregateException) { }
                // The loop waits up to about 180 one-second pauses before giving up. A refused
                // connection surfaces from .Result as an AggregateException and only means try
                // again.
                if (i > 180) throw new Exception("the application did not answer");
                Thread.Sleep(1000);
            }
            using (var client = Client())
            {
                // Creating the administrator needs no logon. The roles setup comes after logging
                // on as that administrator.
                SetupAdminPage = Post(client, "/Setup/CreateAdminuser", "Username", Admin, "Password", AdminPassword, "EMail", "admin@example.org");
                LogOn(client, Admin, AdminPassword);
                SetupRolesPage = Get(client, "/Setup/CreateRolesForApplications");
            }
        }

        static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped again so
            // the application can bind that port.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public HttpClient Client()
        {
            // Each client gets its own cookies, so logons do not carry over between clients.
            // Redirects are followed, and the long timeout covers slow first responses.
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(120) };
        }

        public HttpResponseMessage Send(HttpClient client, string path, params string[] form)
        {
            // With no form values the request is a GET. Otherwise the values are read as name,
            // value pairs and POSTed url-encoded.
            if (form.Length == 0) return client.GetAsync(Url + path).Result;
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < form.Length; i += 2) values.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            return client.PostAsync(Url + path, new FormUrlEncodedContent(values)).Result;
        }

        public string Get(HttpClient client, string path)
        {
            return Send(client, path).Content.ReadAsStringAsync().Result;
        }

        public string Post(HttpClient client, string path, params string[] form)
        {
            return Send(client, path, form).Content.ReadAsStringAsync().Result;
        }

        /// <summary>The JSON answer of a GET that must succeed (the body is in the failure message).</summary>
        public Newtonsoft.Json.Linq.JToken Json(HttpClient client, string path)
        {
            var response = Send(client, path);
            string body = response.Content.ReadAsStringAsync().Result;
            // A status other than OK fails the test with the path and the body in the message.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + ": " + body);
            return Newtonsoft.Json.Linq.JToken.Parse(body);
        }

        public HttpResponseMessage LogOn(HttpClient client, string user, string password)
        {
            // Posts the logon form. The cookie set by the answer stays in this client's container
            // for later requests.
            return Send(client, "/Account/LogOn", "UserName", user, "Password", password, "format", "html");
        }

        public void Dispose()
        {
            // start.sh is sent SIGTERM, then given up to 30 seconds to exit before the run folder
            // is removed.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(30000);
            try { Directory.Delete(Run, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Binds the Web collection name to the WebApp fixture, so one application instance serves
    /// every class marked [Collection("Web")].
    /// </summary>
    [CollectionDefinition("Web")]
    public class WebCollection : ICollectionFixture<WebApp>
    {
    }
}
