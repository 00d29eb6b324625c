/*
 * Sets public HTTP caching headers on an action's response after it runs, so browsers and proxies
 * can keep it for Duration seconds and then must revalidate.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace TrackIt.Application.Web.Framework.Mvc.Attribute
{
    public class CacheAttribute : ActionFilterAttribute
    {
        public int Duration { get; set; }

        public CacheAttribute()
        {
            Duration = 10;
        }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            // A zero or negative Duration leaves the response's cache headers untouched.
            if (Duration <= 0)
            {
                return;
            }

            HttpCachePolicyBase cache = filterContext.HttpContext.Response.Cache;
            TimeSpan cacheDuration = TimeSpan.FromSeconds(Duration);

            cache.SetCacheability(HttpCacheability.Public);
            // With Duration 10, Expires is now plus 10 seconds and max-age is 10 seconds.
            cache.SetExpires(DateTime.Now.Add(cacheDuration));
            cache.SetMaxAge(cacheDuration);
            cache.AppendCacheExtension("must-revalidate, proxy-revalidate");
        }
    }
}
