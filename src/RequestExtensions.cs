/*
 * Reads a request value by name and converts it to T. Any conversion failure, such as "abc" for
 * int, yields the given default.
 */
using System;
using System.Web;

namespace TrackIt.Application.Web.Framework.Mvc
{
    public static class RequestExtensions
    {
        public static T GetRequestParam<T>(this HttpRequestBase request, string paramName, T defaultValue = default(T))
        {
            string s = request[paramName];
            try
            {
                return (T)Convert.ChangeType(s, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
