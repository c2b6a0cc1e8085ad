/*
 * Holds a native handle and an optional parent reference for every wrapper type and ties their
 * release into the IDisposable pattern. Derived classes set the handle through one of the two
 * constructors. They override Dispose(bool) to release or detach their native object and then call
 * the base, which clears the parent and frees whatever handle is still non-zero with
 * Marshal.FreeHGlobal. Explicit Dispose and the finalizer both end in that same Dispose(bool), so
 * a subclass that zeroes the handle first stops the base from freeing it.
 */
using System;
using System.Runtime.InteropServices;

namespace NPapgen.Evmetix.Common 
{
    /// <summary>
    /// Base class for all the Evmetix api resources.
    /// </summary>
    /// <remarks>
    /// The EvmetixResource inherits from <see cref="System.IDisposable"/> and manages
    /// the native resource freeing.<br></br>
    /// <b>All resources in the Evmetix api must be freed explicetly. That can be done
    /// either by calling the <see cref="EvmetixResource.Dispose"/> method or by putting the
    /// code that refers to the evmetix api inside the using(resource = newresource) block.</b>
    /// </remarks>
    public abstract class EvmetixResource : IDisposable
    {
        /// <summary>
        /// The actual resource handle
        /// </summary>
        protected IntPtr _resourceHandle;

        /// <summary>
        /// Parent resource. Could be null.
        /// </summary>
        protected EvmetixResource _parent;

        /// <summary>
        /// Initializes a new instance of a <see cref="EvmetixResource"/> class.
        /// </summary>
        /// <remarks>
        /// This constructor should be used by the all the derivers to initialize
        /// the resource handle in the native API.
        /// </remarks>
        protected EvmetixResource()
        {
            // Zero marks that no native object is held yet; the base Dispose skips freeing for it,
            // so a deriver that never assigns a handle is released without any native call.
            _resourceHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Initializes a new instance of a <see cref="EvmetixResource"/> class.
        /// </summary>
        /// <param name="handle">Native resource handle.</param>
        /// <remarks>
        /// This constructor should be used by the all the derivers to initialize
        /// the resource handle in the native API.
        /// </remarks>
        protected EvmetixResource(IntPtr handle)
        {
            // The handle is stored as given, with no zero check here; whatever the deriver's
            // Dispose(bool) and this base do with it later applies to this value.
            _resourceHandle = handle;
        }

        /// <summary>
        /// Deterministically clean up resources owned by this object.
        /// This also ensures that finalizers of all referenced objects don't get called.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // Called after Dispose(true) so that, once explicit disposal has finished, the
            // finalizer chain no longer runs Dispose(false) on the same object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clean up resources owned by this object (and by child resources, if disposing is true).
        /// </summary>
        /// <remarks>
        /// Derived classes should invoke base before all the deriver-specific
        /// dispose actions
        /// eg,
        /// <code>
        /// protected override void Dispose(bool disposing)
        /// {
        ///     m_child.dispose();
        ///     base.Dispose(disposing);
        /// }
        /// </code>
        /// or should free the native resource handle.
        /// </remarks>
        /// <param name="disposing">disposing==true is called from Dispose, disposing==false from finalizer.
        /// When disposing is true, the disposal should dispose all child resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            _parent = null;

            // These resources are not visible in the managed space and we have to explicitly call
            // their dispose methods. We have to check for IntPtr.Zero because we could call destructor twice,
            // in the lifetime of the object.
            if (_resourceHandle != IntPtr.Zero)
            {
                // Reached only when a deriver left the handle non-zero; derivers that release
                // their object natively reset it to zero before calling the base, so it is not
                // also passed to FreeHGlobal.
                Marshal.FreeHGlobal(_resourceHandle);
                _resourceHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~EvmetixResource()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets the handle of the native resource.
        /// </summary>
        internal IntPtr ResourceHandle
        {
            get
            {
                return _resourceHandle;
            }
        }

        /// <summary>
        /// Gets and sets the parent resource object.
        /// </summary>
        /// <remarks>
        /// This property is used to keep the parent-children hierarchy.
        /// </remarks>
        public EvmetixResource Parent
        {
            get
            {
                return _parent;
            }
            // The setter is internal, so only code in this assembly links a wrapper to its owner,
            // as the document does for its pages and licence.
            internal set
            {
                _parent = value;
            }
        }
    }
}
