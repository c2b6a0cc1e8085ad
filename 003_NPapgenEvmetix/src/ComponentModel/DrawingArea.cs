/*
 * Wraps a native drawing area that belongs to a page and reads its name, user areas and geometry
 * through native calls made under the shared lock. The public constructor asks the page's native
 * object to create the area and records the page as its parent, while the internal constructor
 * wraps a handle that already exists. Lists and names are fetched with a size query followed by a
 * fill call, and every user area gets this area as its parent. Disposal only forgets the handle;
 * no native delete is made for a drawing area.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using NPapgen.Evmetix.Common;
using NPapgen.Evmetix.Common.Interfaces;

namespace NPapgen.Evmetix.ComponentModel
{
    /// <summary>
    /// This class represents the Evmetix Pattern Area in the Evmetix document hierarchy.
    /// </summary>
    public class DrawingArea : EvmetixResource, IPositionable, ISizeable
    {
        /// <summary>
        /// Adds the drawing area to the page on given position and with specifed names and sizes.
        /// </summary>
        /// <param name="page">Page in wich drawing area is to be added.</param>
        /// <param name="name">Drawing area name.</param>
        /// <param name="position">Drawing area Left-Top position on the page.</param>
        /// <param name="size">Drawing area size.</param>
        public DrawingArea(Page page, string name, PointF position, SizeF size)
        {
            byte[] utf8;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(name);
                // The native call takes top before left, so position.Y is passed ahead of
                // position.X, followed by width and height; a position of (10, 20) sends top 20
                // and left 10.
                _resourceHandle = PPGMInternalCAPI.PageCreateDrawingArea(
                    page.ResourceHandle, utf8, position.Y, position.X,
                    size.Width, size.Height);

                if (_resourceHandle == IntPtr.Zero)
                {
                    // A zero handle is reported as CREATION_FAILED, and the parent is set only
                    // after this check, so a failed creation leaves no link to the page.
                    throw new GapatException(GAPAT_ERROR.CREATION_FAILED);
                }

                _parent = page;
            }
        }

        /// <summary>
        /// Wraps an existing handle without any native create call; Parent is left unset for the
        /// caller to assign.
        /// </summary>
        internal DrawingArea(IntPtr handle)
            : base(handle)            
        { }

        /// <summary>
        /// Gets User Areas in this Drawing Area.
        /// </summary>
        /// <returns>List of <see cref="NPapgen.Evmetix.ComponentModel.UserArea">UserAreas</see>.</returns>
        public IList<UserArea> GetUserAreas()
        {
            IntPtr[] ptr = null;
            int size;
            IList<UserArea> list;
            UserArea uArea;
            lock (Library.Lock)
            {
                ptr         = null;
                // Two passes: a null array with int.MaxValue returns the count, then an array of
                // that size is filled; a count of 0 yields an empty list.
                size        = PPGMInternalCAPI.DrawingAreaGetUserAreas(_resourceHandle, ptr, int.MaxValue);
                GapatException.RaiseIfResultLessThenZero(size);
                ptr         = new IntPtr[size];
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.DrawingAreaGetUserAreas(_resourceHandle, ptr, size));
                list        = new List<UserArea>(ptr.Length);
                foreach (IntPtr p in ptr)
                {
                    uArea   = new UserArea(p);
                    uArea.Parent = this;
                    list.Add(uArea);
                }
            }
            return list;
        }

        /// <summary>
        /// Gets the drawing area name.
        /// </summary>
        /// <returns>Drawing area name.</returns>
        public string GetName()
        {
            int size;
            byte[] str;

            lock (Library.Lock)
            {
                size = PPGMInternalCAPI.DrawingAreaGetName(_resourceHandle, null, int.MaxValue);
                GapatException.RaiseIfResultLessThenZero(size);
                str = new byte[size];
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.DrawingAreaGetName(_resourceHandle, str, size));
                // The last byte of the filled buffer is removed before UTF-8 decoding, matching
                // the document's string getters.
                Array.Resize(ref str, size - 1);

                return Encoding.UTF8.GetString(str);
            }
        }

        /// <summary>
        /// Gets the top coordinate of the drawing area.
        /// </summary>
        /// <returns>Top coordinate.</returns>
        public float GetTop()
        {
            float retVal;
            lock (Library.Lock)
            {
                // Each of the four geometry getters returns one native float as it is; top and
                // left match the position.Y and position.X given to the constructor.
                retVal      = PPGMInternalCAPI.DrawingAreaGetTop(_resourceHandle);
            }
            return retVal;
        }

        /// <summary>
        /// Gets the left coordinate of the drawing area.
        /// </summary>
        /// <returns>Left coordinate.</returns>
        public float GetLeft()
        {
            float retVal;
            lock (Library.Lock)
            {
                retVal = PPGMInternalCAPI.DrawingAreaGetLeft(_resourceHandle);
            }
            return retVal;
        }

        /// <summary>
        /// Gets the height of the drawing area.
        /// </summary>
        /// <returns>Height.</returns>
        public float GetHeight()
        {
            float retVal;
            lock (Library.Lock)
            {
                retVal = PPGMInternalCAPI.DrawingAreaGetHeight(_resourceHandle);
            }
            return retVal;
        }

        /// <summary>
        /// Gets the width of the drawing area.
        /// </summary>
        /// <returns>Width.</returns>
        public float GetWidth()
        {
            float retVal;
            lock (Library.Lock)
            {
                retVal = PPGMInternalCAPI.DrawingAreaGetWidth(_resourceHandle);

            }
            return retVal;
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~DrawingArea()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Zeroing the handle first means neither this method nor the base frees or deletes the
            // native drawing area; only the parent link is cleared.
            _resourceHandle = IntPtr.Zero;
            base.Dispose (disposing);
        }
    }
}
