/*
 * Builds a fake GET request from Moq mocks and runs it through TestControllerFactory and the
 * controller's Execute, so filters, the invoker and the result run as they do under MVC.
 * Parameters, headers and session values are plain collections: the caller fills them before Run
 * and reads them after it. The response writes into Output and Body so tests can read the answer.
 * The static constructor replaces every registered view engine with one whose view renders "view:"
 * and the model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Moq;
using TrackIt.Application.Web.Framework.Mvc;

namespace TrackIt.Tests
{
    /// <summary>
    /// A GET request made of Moq fakes, run as MVC runs it: the factory makes the controller, its
    /// invoker runs the action with its filters, and the result executes against the response
    /// </summary>
    public class FakeRequest
    {
        /// <summary>
        /// The request indexer reads only this collection, so query, form and cookies are not told
        /// apart.
        /// </summary>
        public readonly NameValueCollection Params = new NameValueCollection();
        public readonly NameValueCollection Headers = new NameValueCollection();
        /// <summary>
        /// Backs the fake HTTP session, so a client session stored by one Run is seen by the next
        /// Run on the same FakeRequest.
        /// </summary>
        public readonly Dictionary<string, object> Session = new Dictionary<string, object>();
        public readonly Mock<HttpResponseBase> Response = new Mock<HttpResponseBase>();
        public readonly Mock<HttpCachePolicyBase> Cache = new Mock<HttpCachePolicyBase>();
        /// <summary>
        /// Serves as OutputStream and as the first Filter, so ImageResult bytes and compressed
        /// output both land here.
        /// </summary>
        public readonly MemoryStream Body = new MemoryStream();
        public readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Set before Execute, so a test can still reach the controller when the action throws.
        /// </summary>
        public IController Controller;

        static FakeRequest()
        {
            // The html format renders "view:" and the model
            var view = new Mock<IView>();
            view.Setup(v => v.Render(It.IsAny<ViewContext>(), It.IsAny<TextWriter>()))
                .Callback<ViewContext, TextWriter>((context, writer) => writer.Write("view:" + context.ViewData.Model));
            var engine = new Mock<IViewEngine>();
            engine.Setup(e => e.FindView(It.IsAny<ControllerContext>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<bool>()))
                .Returns(() => new ViewEngineResult(view.Object, engine.Object));
            // View engines are global, so this affects every test in the process once the static
            // constructor runs.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(engine.Object);
        }

        /// <param name="parameters">The request's parameters, names and values in turn</param>
        public FakeRequest(params string[] parameters)
        {
            // Names and values are read in pairs; an odd count throws IndexOutOfRangeException on
            // the last name.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                Params[parameters[i]] = parameters[i + 1];
            }

            Response.Setup(r => r.Cache).Returns(Cache.Object);
            Response.Setup(r => r.OutputStream).Returns(Body);
            Response.Setup(r => r.Output).Returns(Output);
            Response.Setup(r => r.Write(It.IsAny<string>())).Callback<string>(Output.Write);
            // SetupProperty makes Filter settable so Compress can replace it; it starts as Body.
            Response.SetupProperty(r => r.Filter, Body);
            Response.SetupProperty(r => r.ContentType);
        }

        public IController Run(string controllerName, string action, string format = null)
        {
            var request = new Mock<HttpRequestBase>();
            request.Setup(r => r[It.IsAny<string>()]).Returns<string>(name => Params[name]);
            request.Setup(r => r.Headers).Returns(Headers);
            request.Setup(r => r.HttpMethod).Returns("GET");
            var session = new Mock<HttpSessionStateBase>();
            session.Setup(s => s[It.IsAny<string>()]).Returns<string>(key => Session.ContainsKey(key) ? Session[key] : null);
            session.SetupSet(s => s[It.IsAny<string>()] = It.IsAny<object>()).Callback<string, object>((key, value) => Session[key] = value);
            var context = new Mock<HttpContextBase>();
            context.Setup(c => c.Request).Returns(request.Object);
            context.Setup(c => c.Response).Returns(Response.Object);
            context.Setup(c => c.Session).Returns(session.Object);
            // A fresh Items table for each Run, so nothing carries over between runs through
            // HttpContext.Items.
            context.Setup(c => c.Items).Returns(new Hashtable());

            var routeData = new RouteData();
            routeData.Values["controller"] = controllerName;
            routeData.Values["action"] = action;
            // Without a format, the route has no format value, as with the Default route.
            if (format != null)
            {
                routeData.Values["format"] = format;
            }

            var requestContext = new RequestContext(context.Object, routeData);
            // Only "Test" resolves to a type. Any other name gives null, which the base factory
            // turns into a 404, as JobTests check.
            Controller = new TestControllerFactory().CreateController(requestContext, controllerName);
            Controller.Execute(requestContext);
            return Controller;
        }
    }

    /// <summary>
    /// Finds "Test" without MVC's lookup by name, which reads BuildManager: outside a hosted
    /// application under Mono that finds no assembly and breaks ConfigurationManager after it
    /// </summary>
    public class TestControllerFactory : TrackItControllerFactory
    {
        protected override Type GetControllerType(RequestContext requestContext, string controllerName)
        {
            return controllerName == "Test" ? typeof(TestController) : null;
        }
    }
}
