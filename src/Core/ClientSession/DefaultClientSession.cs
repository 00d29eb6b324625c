using TrackIt.Core.Credential;

namespace TrackIt.Core.ClientSession
{
    /// <summary>
    /// Client session that holds the credentials given at sign in
    /// </summary>
    public class DefaultClientSession : IClientSession
    {
        public DefaultClientSession(SecurityCredentials clientCredentials)
        {
            ClientCredentials = clientCredentials;
        }

        public SecurityCredentials ClientCredentials { get; private set; }
    }
}
