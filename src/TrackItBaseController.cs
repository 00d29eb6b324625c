using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Localization;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using System.ComponentModel;

namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// Base class for all controllers in TrackIt.
    /// It provides the format parameter embedded inside the action parameter
    /// </summary>
    public class TrackItBaseController : Controller
    {
        private const string HTMLFormat = "html";
        private const string JsonFormat = "json";

        private ILocalizer _localizer;

        /// <summary>
        /// List of the valid formats
        /// </summary>
        public static readonly string[] ValidFormats = new string[] { HTMLFormat, JsonFormat };

        /// <summary>
        /// Constructor
        /// </summary>
        public TrackItBaseController()
        {
            ActionInvoker = new TrackItControllerActionInvoker();
            // CreateService runs before any derived constructor body, so overrides must not depend
            // on fields the derived constructor sets.
            Service = CreateService();
        }

        /// <summary>
        /// The default service that is used
        /// </summary>
        protected TrackItControllerService Service { get; private set; }

        /// <summary>
        /// The parsed format of the request
        /// </summary>
        protected string Format { get; set; }

        #region Properties

        /// <summary>
        /// The key where the client session is saved inside HttpContext.Current.Session
        /// </summary>
        public static readonly string ClientSessionKey = "__ClientSession__";

        /// <summary>
        /// The client session attached to the request (can be null)
        /// </summary>
        protected internal IClientSession ClientSession
        {
            // Reads through the controller's Session, so it needs an HTTP context with session
            // state enabled.
            get { return (IClientSession)Session[ClientSessionKey]; }
            set { Session[ClientSessionKey] = value; }
        }

        /// <summary>
        /// The client credentials taken from the ClientSession (can be null)
        /// </summary>
        protected internal SecurityCredentials ClientCredentials
        {
            get
            {
                IClientSession clientSession = ClientSession;
                return clientSession != null ? clientSession.ClientCredentials : null;
            }
        }

        /// <summary>
        /// Database session opened for the duration of the controller execution
        /// This gets closed when the response is sent
        /// </summary>
        protected internal DBSession DatabaseSession { get; set; }

        /// <summary>
        /// The localizer used in this controller
        /// </summary>
        public ILocalizer Localizer
        {
            get
            {
                // Built lazily on first use and then kept for the life of the controller instance.
                if (_localizer == null)
                {
                    _localizer = Localization.GetDefaultLocalizer();
                }

                return _localizer;
            }
        }
        #endregion

        /// <summary>
        /// Override to create the service that is used by the controller.
        /// This function is virtual so that derived classes can create their own
        /// service type.
        /// 
        /// NOTE: This function is called inside the constructor, so no derived class
        /// can set the service in its own constructor after calling the base class
        /// constructor as the service will be reset to what this virtual function returns
        /// </summary>
        /// <returns>Default will be null so that no service will be provided</returns>
        protected virtual TrackItControllerService CreateService()
        {
            return null;
        }

        /// <summary>
        /// Format is reset to html on every action. It changes only when the "format" route value,
        /// lower-cased, is a valid format; anything else falls back to html rather than failing.
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);

            // set the format
            var routeValues = filterContext.RouteData.Values;
            const string key = "format";
            Format = HTMLFormat;
            if (routeValues.ContainsKey(key))
            {
                string requestedFormat = routeValues[key].ToString().ToLower();
                if (Array.Exists(ValidFormats, x => x == requestedFormat))
                {
                    Format = requestedFormat;
                }
            }

        }

        /// <summary>
        /// Useful method to automatically return the right format when for these controllers
        /// </summary>
        /// <param name="viewModel">The result of the action</param>
        /// <returns>The action result after the format is pulled out of the action context</returns>
        protected ActionResult FormatResult(object viewModel)
        {
            switch (Format)
            {
                case HTMLFormat:
                    return View(viewModel);

                case JsonFormat:
                    var jsonResult = Json(viewModel);
                    // AllowGet lets GET requests receive JSON; without it the JSON result would
                    // refuse GET requests.
                    jsonResult.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
                    return jsonResult;

                // Only reachable if a derived class sets Format to a value that is not in
                // ValidFormats.
                default:
                    throw new FormatException(string.Format("Cannot handle the requested format '{0}'", Format));
            }
        }

        #region Request Param Utils

        protected static T GetRequestParam<T>(HttpRequestBase request, string paramName, T defaultValue = default(T))
        {
            return RequestExtensions.GetRequestParam<T>(request, paramName, defaultValue);
        }

        /// <summary>
        /// Returns null when the parameter is missing, empty, or fails to convert.
        /// </summary>
        protected static Nullable<T> GetNullableRequestParam<T>(HttpRequestBase request, string paramName) where T : struct
        {
            return GetNullableRequestParam<T>(request, paramName, null);
        }

        protected static Nullable<T> GetNullableRequestParam<T>(HttpRequestBase request, string paramName, Object defaultValue) where T : struct
        {
            string s = request[paramName];

            Nullable<T> theValue = null;
            try
            {
                // An empty or missing value gives null, without applying defaultValue.
                if (ValueUtility.IsNotEmptyOrNullString(s))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                    theValue = (T)converter.ConvertFrom(s);
                }
            }
            catch
            {
                // defaultValue is used only when conversion throws, and it must be a T, or the
                // cast throws out of the catch block.
                if (defaultValue != null)
                {
                    theValue = (T)defaultValue;
                }
            }
            return theValue;
        }

        #endregion

        /// <summary>
        /// Json Wrapper to send back a standard success json object
        /// </summary>
        /// <returns></returns>
        protected JsonResult JsonSuccessResult()
        {
            var jsonResult = Json(new
            {
                success = true
            });
            jsonResult.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            return jsonResult;
        }

        /// <summary>
        /// Json Wrapper to send back a standard success json object with data
        /// </summary>
        /// <returns></returns>
        protected JsonResult JsonSuccessResult(object data)
        {
            var jsonResult = Json(new
            {
                success = true,
                data = data
            });
            jsonResult.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            return jsonResult;
        }

        /// <summary>
        /// Rollback a transaction on the database session attached to this controller
        /// </summary>
        protected void RollbackTransaction()
        {
            RollbackTransaction(DatabaseSession);
        }

        /// <summary>
        /// Rollback a transaction on a database session
        /// </summary>
        /// <param name="dbSession">The database session to rollback the transaction</param>
        protected void RollbackTransaction(DBSession dbSession)
        {
            // dbSession must not be null. Rollback is skipped when no transaction is open, and a
            // failed rollback is logged instead of thrown.
            if (dbSession.CurrentTransaction != null)
            {
                try
                {
                    dbSession.RollbackTransaction();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to rollback database transaction.");
                }
            }
        }        
    }
}
