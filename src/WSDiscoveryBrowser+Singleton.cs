using System;
using System.Diagnostics.CodeAnalysis;

namespace TALDEZA.LanteTro
{
    [SuppressMessage("ReSharper", "InvalidXmlDocComment")]
    /// <summary>
    /// WSDiscoveryBrowser is the single instance that is used to discovery multiple services
    /// over multiple Ethernet ports..
    /// </summary>
    public partial class WSDiscoveryBrowser : IDisposable
    {
        /// <summary>
        /// Gets the singleton instance of the WSDiscoveryBrowser.  The instance is created
        /// at the first call and remains in existence until the application terminates.
        /// </summary>
        /// <value>The singleton.</value>
        public static WSDiscoveryBrowser Singleton
        {
            get
            {
                return _singleton;
            }
        }

        #region Dispose

        /// <summary>
        /// Guards against running the release steps twice.
        /// </summary>
        private bool disposed = false;

        // Use C# destructor syntax for finalization code.
        ~WSDiscoveryBrowser()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Implement IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            // Call the virtual Dispose(bool) part of the
            // dispose pattern.
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (_proberTimer != null)
                    {
                        _proberTimer.Dispose();
                        // Nulling the timer is what the null checks in Stop and
                        // _wsDiscovery_FindCompleted rely on after disposal.
                        _proberTimer = null;
                    }

                    if (_TtlTimer != null)
                    {
                        _TtlTimer.Dispose();
                        _TtlTimer = null;
                    }
                }
            }
            // This is set on the finalizer path too, so a later Dispose() call does nothing.
            disposed = true;
        }
        #endregion
    }
}
