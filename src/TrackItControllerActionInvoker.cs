/*
 * Runs controller actions after stripping a recognized format suffix from the action name, so
 * "Details.json" is dispatched to the Details action. It also logs each invocation, with optional
 * timing. InvokeAction and FindAction both strip the suffix, so the lookup matches whichever name
 * reaches it.
 */
using System;
using System.Web.Mvc;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// A class to allow instrumentation of controller actions
    /// </summary>
    public class TrackItControllerActionInvoker : ControllerActionInvoker
    {
        public override bool InvokeAction(ControllerContext controllerContext, string actionName)
        {
            Log.Info("Invoking Action: {0}", actionName);

            // A stopwatch exists only when timing logging is on, and the finally block logs the
            // elapsed time even when the action throws.
            Utility.Common.Stopwatch stopwatch = null;
            if(Log.IsTimingLoggingEnabled)
            {
                stopwatch = new Utility.Common.Stopwatch();
            }

            try
            {
                return base.InvokeAction(controllerContext, GetUnformattedActionName(actionName));
            }
            finally 
            { 
                if(stopwatch != null)
                {
                    Log.Timing(stopwatch, "Finished Action: {0}", actionName);
                }
            }
        }

        protected override ActionDescriptor FindAction(ControllerContext controllerContext, ControllerDescriptor controllerDescriptor, string actionName)
        {
            return base.FindAction(controllerContext, controllerDescriptor, GetUnformattedActionName(actionName));
        }

        /// <summary>
        /// Removes the return format from the action name
        /// </summary>
        /// <param name="actionName">The original action name</param>
        /// <returns>The action name without the return format</returns>
        private string GetUnformattedActionName(string actionName)
        {
            string unformattedActionName = actionName;

            // Only the text after the first dot is checked, and matching is case-sensitive.
            // "Details.JSON" and "a.b.json" stay unchanged because "JSON" and "b.json" are not in
            // ValidFormats.
            if (actionName.Contains("."))
            {
                var requestedFormat = actionName.Substring(actionName.IndexOf('.') + 1);

                if (Array.Exists(TrackItBaseController.ValidFormats, x => x == requestedFormat))
                {
                    unformattedActionName = actionName.Substring(0, actionName.IndexOf('.'));
                }
            }

            return unformattedActionName;
        }
    }
}
