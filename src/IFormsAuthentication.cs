namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// Interface that defines what the sign in and sign out methods are
    /// </summary>
    public interface IFormsAuthentication
    {
        void SignIn(string userName, bool createPersistentCookie);
        void SignOut();
    }
}
