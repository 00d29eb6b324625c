using System.Linq;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Application.Web.Framework.Mvc
{
    /// <summary>
    /// Base class for services that are used by the controllers
    /// </summary>
	public class TrackItControllerService
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="controller">The controller that uses the service</param>
		public TrackItControllerService(TrackItBaseController controller)
        {
            // Rejects a null controller, because every mirrored property dereferences Controller.
            ValueUtility.AssertNotNullObject("controller", controller);
            
            Controller = controller;
        }

        /// <summary>
        /// The attached controller
        /// </summary>
        protected TrackItBaseController Controller { get; private set; }

        #region Property Mirroring from Controller

        /// <summary>
        /// Mirroring from controller
        /// </summary>
        protected DBSession DatabaseSession
        {
            get { return Controller.DatabaseSession; }
        }

        /// <summary>
        /// Mirroring from controller
        /// </summary>
        protected SecurityCredentials ClientCredentials
        {
            get { return Controller.ClientCredentials; }
        }

        /// <summary>
        /// Mirroring from controller
        /// </summary>
        protected IClientSession ClientSession
        {
            get { return Controller.ClientSession; }
        }

        #endregion
    }
}
