namespace TrackIt.Core.Credential
{
    /// <summary>
    /// The user name and password a client signs in with
    /// </summary>
    public class SecurityCredentials
    {
        public SecurityCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }
    }
}
