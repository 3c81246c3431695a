using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using ReSI.Models;
using ReSI.SSH;
using Xunit;

namespace ReSI.Tests
{
    public class OpenIdTests
    {
        /// <summary>
        /// The browser's callback for a login that StartAuth registered: the login is put in place
        /// as StartAuth does, since starting the browser is not possible here, and a loopback token
        /// endpoint answers the code exchange.
        /// </summary>
        [Fact]
        public void The_code_of_a_browser_login_is_exchanged_for_the_id_token_and_an_error_page_ends_the_exchange()
        {
            TestEnvironment.Init();
            var port = TestEnvironment.FreePort();
            string token = null;
            var logins = (Dictionary<string, SshOpenIdAuthState>)typeof(SshOpenIdAuth).GetField("Callbacks", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (logins)
            {
                logins["login"] = new SshOpenIdAuthState { Role = new Maintainer { OidcClientId = "resi" }, CodeVerifier = "verifier", TokenUrl = new Uri($"http://127.0.0.1:{port}/token"), Callback = s => token = s };
            }

            using (var endpoint = new HttpListener())
            {
                endpoint.Prefixes.Add($"http://127.0.0.1:{port}/");
                endpoint.Start();

                void Answer(Func<string, (int, string)> answer) => Task.Run(() =>
                {
                    var context = endpoint.GetContext();
                    var (status, body) = answer(new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.StatusCode = status;
                    using (var writer = new StreamWriter(context.Response.OutputStream))
                        writer.Write(body);
                });

                Answer(request => HttpUtility.ParseQueryString(request)["code"] == "a+b&c=d" ? (200, "{\"id_token\":\"token\"}") : (400, "{}"));
                SshOpenIdAuth.HandleCallback(SshOpenIdAuth.CallbackUri + "?code=a%2Bb%26c%3Dd&state=login");
                Assert.Equal("token", token);

                Answer(request => (500, "<html>Server error</html>"));
                SshOpenIdAuth.HandleCallback(SshOpenIdAuth.CallbackUri + "?code=e&state=login");
                Assert.Equal("", token);
            }

            lock (logins)
            {
                logins.Remove("login");
            }
        }
    }
}
