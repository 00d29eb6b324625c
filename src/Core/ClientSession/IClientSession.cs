using TrackIt.Core.Credential;

namespace TrackIt.Core.ClientSession
{
    /// <summary>
    /// The session of a signed in client
    /// </summary>
    public interface IClientSession
    {
        /// <summary>
        /// The credentials the client signed in with
        /// </summary>
        SecurityCredentials ClientCredentials { get; }
    }
}
