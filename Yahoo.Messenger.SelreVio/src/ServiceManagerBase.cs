/*
 * Stops a WCF ServiceHost held in Host. The base Start does nothing and reports false, and Host
 * stays null until a derived class assigns it. Stop begins an asynchronous close, and the callback
 * completes it or aborts the host.
 */
using System;
using System.ServiceModel;

namespace Yahoo.Messenger.SelreVio
{
    public class ServiceManagerBase
    {
        #region Member Vars
        ServiceHost _host;
        #endregion

        #region Public Methods
        public ServiceManagerBase()
        {
        }

        /// <summary>
        /// The Start() function is used to do any work to start the service
        /// </summary>
        public virtual bool Start()
        {
            return false;
        }

        public virtual bool Stop()
        {
            bool rc = false;
            // Only an opened host is closed. A null or already-closing host makes Stop return
            // false.
            if (Host != null && Host.State == CommunicationState.Opened)
            {
                try
                {
                    // A true result means the close was started, not finished. The host travels as
                    // the async state to HostCloseComplete, and the close must complete within two
                    // seconds.
                    Host.BeginClose(TimeSpan.FromSeconds(2), HostCloseComplete, Host);
                    rc = true;
                }
                catch (CommunicationObjectFaultedException)
                {
                }
                catch (TimeoutException)
                {
                }
            }
            return rc;
        }
        #endregion

        #region Helper Methods
        void HostCloseComplete(IAsyncResult ar)
        {
            // The host comes from the async state, not from Host, so it is the host whose close
            // began even if Host changed since.
            ServiceHost host = ar.AsyncState as ServiceHost;
            if( host != null )
            {
                try
                {
                    host.EndClose( ar );
                }
                catch (CommunicationException)
                {
                    // A failed or timed-out close falls back to Abort, which tears the host down
                    // immediately.
                    host.Abort();
                }
                catch (TimeoutException)
                {
                    host.Abort();
                }
            }
        }
        #endregion

        #region Public Properties
        protected ServiceHost Host
        {
            get
            {
                return _host;
            }
            set
            {
                _host = value;
            }
        }
        #endregion
    }
}
