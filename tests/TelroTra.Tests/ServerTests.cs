/*
 * Checks the server's plain endpoints through the shared fixture. It covers the status page and
 * login script, which both show the configured location ID. It also covers the root route's
 * replies and CORS header for GET and POST, and the rules of UriHelper.DecodeQueryParameters.
 */
using System;
using System.Net;
using Xunit;

namespace TelroTra.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        private readonly ServerFixture _server;

        public ServerTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void StatusPageShowsLocationAndVersion()
        {
            string page = _server.Get("test");
            Assert.Contains("The print server is configured and is running properly", page);
            Assert.Contains("Configured Location ID:LOC-TEST</p>", page);
            Assert.Contains("Version:1.0.3</p>", page);
        }

        [Fact]
        public void LoginScriptSetsLocationField()
        {
            string script = _server.Get("login.js");
            Assert.StartsWith("var f = document.getElementsByName(\"locdata\")[0];", script);
            // The location ID is written inside the quotes with two spaces on each side.
            Assert.Contains("if (f) f.value =\"  LOC-TEST  \";", script);
        }

        [Fact]
        public void RootAnswersGetAndPostWithCorsHeader()
        {
            // One WebClient serves both requests, so ResponseHeaders is read after each call to
            // see that reply's header.
            var client = new WebClient();
            Assert.Equal("Received GET request", client.DownloadString(_server.Url));
            Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.Equal("Received POST request", client.UploadString(_server.Url, "x"));
            Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
        }

        [Fact]
        public void DecodeQueryParametersRules()
        {
            // Repeated keys are joined with a comma, only the first = splits key from value, and a
            // key with no = or an empty value maps to an empty string; escapes are decoded after
            // splitting, so %26 and %3D do not start a new field.
            var query = UriHelper.DecodeQueryParameters(new Uri("http://localhost/p?a=1&a=2&b=x=y&c&d=&e=Fish%20%26%20Chips%3B%3D"));
            Assert.Equal("1,2", query["a"]);
            Assert.Equal("x=y", query["b"]);
            Assert.Equal("", query["c"]);
            Assert.Equal("", query["d"]);
            Assert.Equal("Fish & Chips;=", query["e"]);
            // A URL with no query gives an empty result, and a null Uri throws
            // ArgumentNullException.
            Assert.Empty(UriHelper.DecodeQueryParameters(new Uri("http://localhost/p")));
            Assert.Throws<ArgumentNullException>(() => UriHelper.DecodeQueryParameters(null));
        }
    }
}
