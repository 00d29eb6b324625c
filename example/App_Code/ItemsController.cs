/*
 * Serves a small item list over MVC. SignIn stores the given user and password as the client
 * session, and each RequiresDBSession action runs its service against a database session opened
 * with those credentials. ItemsService builds every SQL command on the current transaction's
 * connection, with one parameter named value, and both List and Add go through Command. Add
 * catches a database error, rolls the transaction back and answers a JSON failure instead of
 * throwing. Picture sends a PNG that ships with the application, either as bytes or as the file.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Web.Mvc;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Application.Web.Framework.Mvc.Attribute;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Credential;

namespace Example
{
    /// <summary>
    /// Sign in and out, the items table as the signed in user, and a picture
    /// </summary>
    public class ItemsController : TrackItBaseController
    {
        /// <summary>
        /// Made once per controller instance; SignIn and SignOut pair its calls with setting and
        /// clearing ClientSession.
        /// </summary>
        private readonly IFormsAuthentication _formsAuthentication = new FormsAuthenticationService();

        /// <summary>
        /// The Items property casts Service back to ItemsService, so this must return an
        /// ItemsService or that cast throws.
        /// </summary>
        protected override TrackItControllerService CreateService()
        {
            return new ItemsService(this);
        }

        private ItemsService Items
        {
            get { return (ItemsService)Service; }
        }

        public ActionResult SignIn()
        {
            // Nothing is checked against the database here: the user name goes into the forms
            // cookie and, with the password, into the client session. Those credentials are first
            // used when a RequiresDBSession action opens its session.
            string user = GetRequestParam<string>(Request, "user");
            _formsAuthentication.SignIn(user, false);
            ClientSession = new DefaultClientSession(new SecurityCredentials(user, GetRequestParam<string>(Request, "password")));
            return JsonSuccessResult();
        }

        public ActionResult SignOut()
        {
            _formsAuthentication.SignOut();
            // With no client session, later RequiresDBSession actions open no database session, as
            // the framework tests show.
            ClientSession = null;
            return JsonSuccessResult();
        }

        /// <summary>
        /// Cache(Duration = 60) makes the answer publicly cacheable for a minute, and Compress
        /// gzips or deflates it when the request accepts that, as JobTests check on
        /// TestController.List.
        /// </summary>
        [RequiresDBSession, Cache(Duration = 60), Compress]
        public ActionResult List()
        {
            // An absent or unconvertible limit gives null and so 100. For example,
            // Items/List.json?limit=5 returns the five newest names as JSON through the format
            // route.
            return FormatResult(Items.List(GetNullableRequestParam<int>(Request, "limit") ?? 100));
        }

        [RequiresDBSession]
        public ActionResult Add()
        {
            string name = GetRequestParam<string>(Request, "name");
            try
            {
                // Both the new id and the name are sent back in the data field.
                return JsonSuccessResult(new { id = Items.Add(name), name = name });
            }
            catch (DbException e)
            {
                // A failed statement leaves the PostgreSQL transaction aborted. Rolling it back
                // here means the session's close commits nothing.
                RollbackTransaction();
                // AllowGet is needed because MVC's Json refuses GET requests without it.
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// The shipped picture from its bytes, or with ?file=true from the file
        /// </summary>
        public ActionResult Picture()
        {
            // MimeType looks the type up by the file's extension and falls back to
            // application/octet-stream.
            string file = Server.MapPath("~/picture.png");
            // With file=true, the path goes to ImageResult, which transmits the file. Otherwise
            // the bytes are read here and written out, uncached, as JobTests show.
            if (GetRequestParam<bool>(Request, "file"))
            {
                return new ImageResult(file, ImageResult.MimeType(file));
            }

            return new ImageResult(System.IO.File.ReadAllBytes(file), ImageResult.MimeType(file));
        }
    }

    /// <summary>
    /// Reads and writes the items through the controller's database session
    /// </summary>
    public class ItemsService : TrackItControllerService
    {
        /// <summary>
        /// The base constructor throws an ArgumentNullException named controller when controller is
        /// null.
        /// </summary>
        public ItemsService(TrackItBaseController controller) : base(controller)
        {
        }

        public List<string> List(int limit)
        {
            var items = new List<string>();
            // The limit is bound as a parameter, not pasted into the SQL. Ordering by id
            // descending puts the newest items first.
            using (DbCommand command = Command("select name from items order by id desc limit @value", limit))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    items.Add(reader.GetString(0));
                }
            }

            return items;
        }

        public int Add(string name)
        {
            // RETURNING id inserts and reads the new key in one round trip; ExecuteScalar gives
            // the first column of the first row.
            using (DbCommand command = Command("insert into items (name) values (@value) returning id", name))
            {
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The command is made on the connection that holds the session's transaction. It therefore
        /// requires an open DatabaseSession whose CurrentTransaction is not null.
        /// </summary>
        private DbCommand Command(string sql, object value)
        {
            DbCommand command = DatabaseSession.CurrentTransaction.Connection.CreateCommand();
            command.CommandText = sql;
            DbParameter parameter = command.CreateParameter();
            // The name matches @value in both queries; only this one parameter is bound.
            parameter.ParameterName = "value";
            parameter.Value = value;
            command.Parameters.Add(parameter);
            return command;
        }
    }
}
