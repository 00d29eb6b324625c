/*
 * Gives an action a database session for its lifetime. The session is opened from the client's
 * credentials before the action runs and closed after the result is written. It is rolled back and
 * closed early when the action throws an exception that no filter handles.
 */
using System;
using System.Web;
using System.Web.Mvc;
using TrackIt.Core.DataAccess;

namespace TrackIt.Application.Web.Framework.Mvc.Attribute
{
    [AttributeUsageAttribute(AttributeTargets.Method)]
    public class RequiresDBSessionAttribute : ActionFilterAttribute
    {        
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var controller = filterContext.Controller as TrackItBaseController;
            // Without a base controller or client credentials, no session is opened and
            // DatabaseSession is left unchanged.
            if (controller != null && controller.ClientCredentials != null)
            {
                controller.DatabaseSession = DBSession.OpenNew(controller.ClientCredentials);
            }
            else
            {
                 base.OnActionExecuting(filterContext);
            }
        }

        /// <summary>
        /// An exception that no filter handles skips the result and OnResultExecuted, so the
        /// session's transaction is rolled back and the session closed here.
        /// </summary>
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var controller = filterContext.Controller as TrackItBaseController;
            // Handled exceptions skip this block, so the result still runs and OnResultExecuted
            // closes the session.
            if (controller != null && controller.DatabaseSession != null && filterContext.Exception != null && !filterContext.ExceptionHandled)
            {
                try
                {
                    if (controller.DatabaseSession.CurrentTransaction != null)
                    {
                        controller.DatabaseSession.RollbackTransaction();
                    }
                }
                finally
                {
                    controller.DatabaseSession.Close();
                    // Clearing the property lets OnResultExecuted's null check skip a second
                    // close.
                    controller.DatabaseSession = null;
                }
            }
        }

        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            TrackItBaseController controller = filterContext.Controller as TrackItBaseController;
            if (controller != null)
            {
                // Null here means either no session was opened or it was already closed after an
                // exception.
                if (controller.DatabaseSession != null)
                {
                    controller.DatabaseSession.Close();
                    controller.DatabaseSession = null;
                }
            }
            else
            {
                base.OnResultExecuted(filterContext);
            }
        }
    }
}
