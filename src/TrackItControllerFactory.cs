/*
 * Creates controllers through the default factory, falling back to the base controller when no
 * controller type matched. Every Controller it creates gets the format-aware action invoker.
 */
using System;
using System.Web.Mvc;
using System.Web.Routing;
using TrackIt.Application.Web.Framework.Mvc.Attribute;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// Controller factory that understands the expected format of the controllers
    /// </summary>
    public class TrackItControllerFactory : DefaultControllerFactory
    {
        protected override IController GetControllerInstance(RequestContext requestContext, Type controllerType)
        {
            Log.Info("GetControllerInstance: {0}", controllerType);

            // A null type means routing found no matching controller, and substituting the base
            // controller replaces the default factory's not-found error.
            if (controllerType == null)
            {
                controllerType = typeof(TrackItBaseController);
            }

            IController controller = base.GetControllerInstance(requestContext, controllerType);

            // Controllers that do not derive from the base controller get the invoker here too.
            if (controller is Controller)
            {
                (controller as Controller).ActionInvoker = new TrackItControllerActionInvoker();
            }

            return controller;
        }
    }
}
