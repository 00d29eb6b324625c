using System.Web.Security;

namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// This is a default implementation of the IFormsAuthentication interface
    /// </summary>
    public class FormsAuthenticationService : IFormsAuthentication
    {
        /// <summary>
        /// Thin wrapper so controllers can depend on IFormsAuthentication instead of the static
        /// FormsAuthentication class.
        /// </summary>
        public void SignIn(string userName, bool createPersistentCookie)
        {
            FormsAuthentication.SetAuthCookie(userName, createPersistentCookie);
        }

        public void SignOut()
        {
            FormsAuthentication.SignOut();
        }
    }
}
