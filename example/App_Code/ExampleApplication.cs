using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using TrackIt.Application.Web.Framework.Mvc;

namespace Example
{
    /// <summary>
    /// Registers the TrackIt controller factory and the routes, the format route first
    /// </summary>
    public class ExampleApplication : HttpApplication
    {
        protected void Application_Start()
        {
            ControllerBuilder.Current.SetControllerFactory(new TrackItControllerFactory());
            RouteTable.Routes.MapRoute("Formatted", "{controller}/{action}.{format}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Items", action = "List" });
        }
    }
}
