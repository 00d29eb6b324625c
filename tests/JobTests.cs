/*
 * Runs TestController through FakeRequest to check each framework job: the factory and invoker,
 * formats, JSON results, parameter conversion, Cache and Compress, ImageResult, the client
 * session, RequiresDBSession's database session, rollback, the service's view of its controller
 * and the localizer. The database tests need the items table reachable as CoreTests.User. The
 * hosted sign-in test starts the example under bash on port 18080. Log output is caught by adding
 * a trace listener, which stays added for the rest of the process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using Microsoft.Win32;
using Moq;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Core.ClientSession;
using TrackIt.Core.DataAccess;
using Xunit;

namespace TrackIt.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Trace listeners are global and none is removed here, so each call adds another.
        /// AutoFlush makes lines appear in the writer at once.
        /// </summary>
        private static StringWriter ListenToLog()
        {
            var log = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(log));
            Trace.AutoFlush = true;
            return log;
        }

        /// <summary>
        /// Returns the text written to the response, which is where both JSON and the fake view
        /// write.
        /// </summary>
        private static string Answer(string action, string format, params string[] parameters)
        {
            var request = new FakeRequest(parameters);
            request.Run("Test", action, format);
            return request.Output.ToString();
        }

        [Fact]
        public void FactoryMakesTheControllerAndItsInvokerLogsTheAction()
        {
            StringWriter log = ListenToLog();
            var request = new FakeRequest();
            // The action name List.json, with no format value, still reaches List: the invoker
            // strips the json suffix and logs under the full name. The answer is the view, because
            // no format was set.
            var controller = (Controller)request.Run("Test", "List.json");

            Assert.IsType<TrackItControllerActionInvoker>(controller.ActionInvoker);
            Assert.Equal("view:model", request.Output.ToString());
            Assert.Contains("Info: Invoking Action: List.json", log.ToString());
            Assert.Contains("Timing: Finished Action: List.json in ", log.ToString());

            // "Nothing" resolves to no type, and the 404's message names TrackItBaseController.
            var unknown = Assert.Throws<HttpException>(() => new FakeRequest().Run("Nothing", "List"));
            Assert.Equal(404, unknown.GetHttpCode());
            Assert.Contains("TrackItBaseController", unknown.Message);
        }

        [Fact]
        public void JsonFormatAnswersJsonAndNoFormatTheView()
        {
            // For json, FormatResult serialises the model itself, so the string comes back quoted.
            Assert.Equal("\"model\"", Answer("List", "json"));
            Assert.Equal("view:model", Answer("List", null));
        }

        [Fact]
        public void JsonSuccessResultWithAndWithoutData()
        {
            // A data field appears only when data is given.
            Assert.Equal("{\"success\":true}", Answer("Success", null));
            Assert.Equal("{\"success\":true,\"data\":\"x\"}", Answer("Success", null, "data", "x"));
        }

        [Fact]
        public void RequestParamsAreConverted()
        {
            // number=5 gives 5 through both the controller helper and the Request extension.
            // nullable=x cannot convert and gives its default of -1, and an absent noDefault gives
            // null.
            Assert.Equal("{\"number\":5,\"extension\":5,\"nullable\":-1,\"noDefault\":null}", Answer("Params", null, "number", "5", "nullable", "x"));
        }

        [Fact]
        public void CacheMakesTheResponsePublic()
        {
            var request = new FakeRequest();
            request.Run("Test", "List", "json");
            // Duration 60 gives public caching, an expiry more than 50 seconds ahead, a max-age of
            // 60 seconds and the revalidate extensions.
            request.Cache.Verify(c => c.SetCacheability(HttpCacheability.Public));
            request.Cache.Verify(c => c.SetExpires(It.Is<DateTime>(d => d > DateTime.Now.AddSeconds(50))));
            request.Cache.Verify(c => c.SetMaxAge(TimeSpan.FromSeconds(60)));
            request.Cache.Verify(c => c.AppendCacheExtension("must-revalidate, proxy-revalidate"));
        }

        [Fact]
        public void CompressGzipsWhenAsked()
        {
            var request = new FakeRequest();
            // Both gzip and deflate are offered, and gzip is chosen.
            request.Headers["Accept-Encoding"] = "gzip, deflate";
            request.Run("Test", "List", "json");
            request.Response.Verify(r => r.AppendHeader("Content-encoding", "gzip"));

            // Disposing the writer also disposes the gzip Filter, which writes its footer into
            // Body. ToArray still works on the closed MemoryStream.
            using (var writer = new StreamWriter(request.Response.Object.Filter))
            {
                writer.Write("body");
            }

            var gzip = new GZipStream(new MemoryStream(request.Body.ToArray()), CompressionMode.Decompress);
            Assert.Equal("body", new StreamReader(gzip).ReadToEnd());
        }

        [Fact]
        public void ImageResultSendsBytesOrFileUncached()
        {
            var request = new FakeRequest();
            request.Run("Test", "Picture");
            // The byte answer goes into OutputStream, which is Body here, with the given type and
            // no caching.
            Assert.Equal(new byte[] { 1, 2 }, request.Body.ToArray());
            Assert.Equal("image/png", request.Response.Object.ContentType);
            request.Cache.Verify(c => c.SetCacheability(HttpCacheability.NoCache));

            request = new FakeRequest("file", "/srv/a.gif");
            request.Run("Test", "Picture");
            // TransmitFile is a mock, so the path need not exist; it is passed through unchanged.
            request.Response.Verify(r => r.TransmitFile("/srv/a.gif"));
        }

        [Fact]
        public void FormsSignInSetsAndClearsTheCookieInTheHostedExample()
        {
            // example/run lies four directories above the test binaries, and the script is given
            // its port in PORT.
            string run = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/run"));
            var start = new ProcessStartInfo("bash", run) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = "18080";
            Process host = Process.Start(start);
            try
            {
                string signIn = Get("SignIn?user=trackit&password=trackit");
                // Sign in sets a non-empty .MONOAUTH value, and sign out sets it empty.
                Assert.Matches("^\\.MONOAUTH=[^;]+;", signIn);
                Assert.StartsWith(".MONOAUTH=;", Get("SignOut"));
            }
            finally
            {
                // kill signals the bash process, and the test then waits for the host to exit.
                Process.Start("kill", host.Id.ToString()).WaitForExit();
                host.WaitForExit();
            }
        }

        /// <summary>
        /// The forms cookie that the example's answer sets, waiting up to two minutes for it to start
        /// </summary>
        private static string Get(string action)
        {
            // Each WebException before tries reaches 120 waits a second and retries, which gives
            // about two minutes of start-up. The 121st failure escapes the filter and fails the
            // test.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (WebResponse response = WebRequest.Create("http://127.0.0.1:18080/Items/" + action).GetResponse())
                    {
                        // Array.Find returns null when no Set-Cookie value starts with .MONOAUTH.
                        return Array.Find(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".MONOAUTH"));
                    }
                }
                catch (WebException) when (tries < 120)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        [Fact]
        public void ClientSessionIsKeptInTheSession()
        {
            var request = new FakeRequest("user", "trackit", "password", "trackit");
            request.Run("Test", "SignIn");
            // SignIn stores the session under ClientSessionKey, and the next Run on the same
            // FakeRequest reads it back.
            var clientSession = (IClientSession)request.Session[TrackItBaseController.ClientSessionKey];
            Assert.Equal("trackit", clientSession.ClientCredentials.UserName);

            var controller = (TestController)request.Run("Test", "Database");
            // The service's ClientCredentials are the very object held in the stored session.
            Assert.Same(clientSession.ClientCredentials, controller.Seen[1]);
        }

        private static FakeRequest SignedIn()
        {
            var request = new FakeRequest();
            // Puts a client session straight into the fake session, skipping SignIn.
            request.Session[TrackItBaseController.ClientSessionKey] = new DefaultClientSession(CoreTests.User);
            return request;
        }

        [Fact]
        public void RequiresDBSessionOpensAsTheClientAndClosesAfterTheResult()
        {
            FakeRequest request = SignedIn();
            var controller = (TestController)request.Run("Test", "Database");
            // select current_user returns the user the session connected as.
            Assert.Equal("{\"success\":true,\"data\":\"trackit\"}", request.Output.ToString());
            // After the result, the session is closed and its transaction committed, so
            // CurrentTransaction is null.
            Assert.Null(((DBSession)controller.Seen[0]).CurrentTransaction);

            request = SignedIn();
            request.Params["fail"] = "action failed";
            // An action that throws still has its session closed. Run never returns here, so
            // request.Controller is the way to reach the controller.
            Assert.Throws<InvalidOperationException>(() => request.Run("Test", "Database"));
            Assert.Null(((DBSession)((TestController)request.Controller).Seen[0]).CurrentTransaction);
        }

        [Fact]
        public void RollbackTransactionUndoesTheAction()
        {
            StringWriter log = ListenToLog();
            FakeRequest request = SignedIn();
            string name = Guid.NewGuid().ToString();
            request.Params["name"] = name;
            request.Run("Test", "Rollback");
            // A second connection finds no row, so the insert was undone. The second
            // RollbackTransaction in the action logged no failure.
            Assert.Equal(0, CoreTests.CountFromSecondConnection(name));
            Assert.DoesNotContain("Failed to rollback", log.ToString());
        }

        [Fact]
        public void ServiceSeesItsController()
        {
            FakeRequest request = SignedIn();
            var controller = (TestController)request.Run("Test", "Database");
            // Seen holds DatabaseSession, ClientCredentials and ClientSession, in that order.
            Assert.IsType<DBSession>(controller.Seen[0]);
            Assert.Same(CoreTests.User, controller.Seen[1]);
            Assert.Same(request.Session[TrackItBaseController.ClientSessionKey], controller.Seen[2]);

            Assert.Equal("controller", Assert.Throws<ArgumentNullException>(() => new TestService(null)).ParamName);
        }

        [Fact]
        public void LocalizerIsTheDefaultMadeOncePerController()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            // The localizer takes the thread's UI culture when it is made; the original culture is
            // put back in finally.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            try
            {
                var controller = (TrackItBaseController)new FakeRequest().Run("Test", "Success");
                Assert.Equal("fr-FR", controller.Localizer.Culture.Name);
                // Both reads give the same instance, so the controller makes the localizer once
                // and keeps it.
                Assert.Same(controller.Localizer, controller.Localizer);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        // The rules and branches that the jobs rest on

        [Fact]
        public void OtherFormatsAnswerTheView()
        {
            // Any format but json renders the view.
            Assert.Equal("view:model", Answer("List", "xml"));
            Assert.Equal("view:model", Answer("List", "html"));
        }

        [Fact]
        public void OnlyAValidFormatSuffixIsStrippedFromTheActionName()
        {
            // xml is not a suffix the invoker strips, so no action named List.xml is found, unlike
            // List.json above.
            var unknown = Assert.Throws<HttpException>(() => new FakeRequest().Run("Test", "List.xml"));
            Assert.Equal(404, unknown.GetHttpCode());
        }

        [Fact]
        public void CacheWithDurationZeroLeavesTheResponseAlone()
        {
            var request = new FakeRequest();
            request.Run("Test", "Success");
            // Duration 0 makes no call at all on the cache policy.
            request.Cache.VerifyNoOtherCalls();
        }

        [Fact]
        public void CompressDeflatesOrLeavesTheResponseAlone()
        {
            var request = new FakeRequest();
            request.Headers["Accept-Encoding"] = "deflate";
            request.Run("Test", "List", "json");
            request.Response.Verify(r => r.AppendHeader("Content-encoding", "deflate"));
            // An offer of deflate alone puts a DeflateStream in Filter. With identity, no header
            // is added and Filter stays Body.
            Assert.IsType<DeflateStream>(request.Response.Object.Filter);

            request = new FakeRequest();
            request.Headers["Accept-Encoding"] = "identity";
            request.Run("Test", "List", "json");
            request.Response.Verify(r => r.AppendHeader(It.IsAny<string>(), It.IsAny<string>()), Times.Never());
            Assert.Same(request.Body, request.Response.Object.Filter);
        }

        [Fact]
        public void RequestParamsGiveTheDefaultOrNullWhenTheyCannotConvert()
        {
            // number=x falls back to -1 in both helpers. An empty nullable gives null even with a
            // default of -1, while the unconvertible "x" earlier gave -1. noDefault=x gives null.
            Assert.Equal("{\"number\":-1,\"extension\":-1,\"nullable\":null,\"noDefault\":null}", Answer("Params", null, "number", "x", "nullable", "", "noDefault", "x"));
        }

        [Fact]
        public void RequiresDBSessionWithoutCredentialsOpensNone()
        {
            var request = new FakeRequest();
            var controller = (TestController)request.Run("Test", "Database");
            // With no client session, no DBSession is opened, yet the action still runs and its
            // Scalar gives null.
            Assert.Null(controller.Seen[0]);
            Assert.Equal("{\"success\":true,\"data\":null}", request.Output.ToString());
        }

        [Fact]
        public void FailedRollbackIsLoggedNotThrown()
        {
            StringWriter log = ListenToLog();
            FakeRequest request = SignedIn();
            request.Params["name"] = "broken";
            // broken makes the action close the connection before rolling back. The failed
            // rollback is logged as an error, and the request still completes.
            request.Params["broken"] = "true";
            request.Run("Test", "Rollback");
            Assert.Contains("Error: Failed to rollback database transaction.", log.ToString());
        }

        [Fact]
        public void MimeTypeReadsTheRegistry()
        {
            // The extension key's Content Type value becomes the MIME type. The lookup ignores the
            // extension's case, as .TRACKIT-TEST shows.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(".trackit-test"))
            {
                key.SetValue("Content Type", "image/x-test");
            }

            try
            {
                Assert.Equal("image/x-test", ImageResult.MimeType("/srv/a.TRACKIT-TEST"));
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(".trackit-test");
            }

            // Once the key is deleted, the fallback is application/octet-stream.
            Assert.Equal("application/octet-stream", ImageResult.MimeType("/srv/a.trackit-test"));
        }
    }
}
