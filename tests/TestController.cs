/*
 * Gives TrackItBaseController one action per framework job for JobTests. These cover formatted
 * output with Cache and Compress, JSON success answers, the request parameter helpers, sign in, a
 * RequiresDBSession action that reports what its service sees, a double rollback and ImageResult.
 * TestService exposes the service's DatabaseSession, ClientCredentials and ClientSession, and runs
 * SQL only when a database session is open.
 */
using System;
using System.Web.Mvc;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Application.Web.Framework.Mvc.Attribute;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Credential;

namespace TrackIt.Tests
{
    /// <summary>
    /// Stands for an application's controller: an action for each job
    /// </summary>
    public class TestController : TrackItBaseController
    {
        /// <summary>
        /// What the service saw during the last action: its DatabaseSession, ClientCredentials and ClientSession
        /// </summary>
        public object[] Seen;

        /// <summary>
        /// Database and Rollback cast Service back to TestService, so this must return one.
        /// </summary>
        protected override TrackItControllerService CreateService()
        {
            return new TestService(this);
        }

        [Cache(Duration = 60), Compress]
        public ActionResult List()
        {
            // The model is the string "model": json quotes it, and other formats render
            // view:model.
            return FormatResult("model");
        }

        [Cache(Duration = 0)]
        public ActionResult Success()
        {
            // A data parameter picks the overload that adds a data field.
            return Request["data"] == null ? JsonSuccessResult() : JsonSuccessResult(Request["data"]);
        }

        public ActionResult Params()
        {
            // The controller helper and the Request extension both read number, so the tests can
            // compare them.
            return Json(new
            {
                number = GetRequestParam<int>(Request, "number", -1),
                extension = Request.GetRequestParam<int>("number", -1),
                nullable = GetNullableRequestParam<int>(Request, "nullable", -1),
                noDefault = GetNullableRequestParam<int>(Request, "noDefault")
            }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult SignIn()
        {
            // Unlike ItemsController.SignIn, this sets no forms cookie, only the client session.
            ClientSession = new DefaultClientSession(new SecurityCredentials(Request["user"], Request["password"]));
            return JsonSuccessResult();
        }

        [RequiresDBSession]
        public ActionResult Database()
        {
            var service = (TestService)Service;
            // Seen is filled before the possible throw, so tests can read it even when the action
            // fails.
            Seen = service.Mirrored();
            if (Request["fail"] != null)
            {
                throw new InvalidOperationException(Request["fail"]);
            }

            // With no database session, Scalar gives null and so does the answer's data.
            return JsonSuccessResult(service.Scalar("select current_user", null));
        }

        /// <summary>
        /// Writes the name, then rolls back twice; with broken set, the connection is gone first
        /// </summary>
        [RequiresDBSession]
        public ActionResult Rollback()
        {
            ((TestService)Service).Scalar("insert into items (name) values (@name)", Request["name"]);
            if (Request["broken"] != null)
            {
                // Closing the connection under the open transaction makes the following rollback
                // fail, which the framework logs.
                DatabaseSession.CurrentTransaction.Connection.Close();
            }

            RollbackTransaction();
            // The second call finds the transaction already rolled back; JobTests check that no
            // failure is logged for it.
            RollbackTransaction();
            return JsonSuccessResult();
        }

        public ActionResult Picture()
        {
            // By default, the bytes 1 and 2 are sent as PNG; with file, that path is sent as a
            // GIF.
            return Request["file"] == null ? new ImageResult(new byte[] { 1, 2 }, "image/png") : new ImageResult(Request["file"], "image/gif");
        }
    }

    public class TestService : TrackItControllerService
    {
        public TestService(TrackItBaseController controller) : base(controller)
        {
        }

        public object[] Mirrored()
        {
            // Tests index this order: 0 DatabaseSession, 1 ClientCredentials, 2 ClientSession.
            return new object[] { DatabaseSession, ClientCredentials, ClientSession };
        }

        public object Scalar(string sql, string name)
        {
            // A null DatabaseSession yields null instead of running the SQL.
            return DatabaseSession == null ? null : CoreTests.Scalar(DatabaseSession, sql, name);
        }
    }
}
