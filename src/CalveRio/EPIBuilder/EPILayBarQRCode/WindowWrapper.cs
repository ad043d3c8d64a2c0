using System;
using System.Windows.Forms;


namespace CalveRio.EPIBuilder.EPILayBarQRCode
{
    /// <summary>
    /// Implements the <see cref="System.Windows.Forms.IWin32Window" /> interface 
    /// for wrapping an HWND.
    /// </summary>
    /// <remarks>
    /// This class is used to allow Windows Forms to own another Windows window:
    /// <code>
    /// // Show a form as a modal dialog box with hwnd as its owner.
    /// Form f = new Form();
    /// f.ShowDialog(new WindowWrapper(hwnd));
    /// </code>
    /// </remarks>
    public class WindowWrapper : IWin32Window
    {
        /// <summary>
        /// Only holds the handle; the window it names is neither owned nor released by this
        /// wrapper.
        /// </summary>
        private readonly IntPtr _hwnd;
        /// <summary>
        /// Constructs a new instance of <see cref="WindowWrapper" /> for the 
        /// specified handle.
        /// </summary>
        /// <param name="handle">
        /// A Windows <see cref="IntPtr" /> handle to wrap.
        /// </param>
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }
        /// <summary>
        /// Accepts the 32-bit HWND that the COM interface passes as Int32.
        /// </summary>
        public WindowWrapper(int handle)
        {
            _hwnd = new IntPtr(handle);
        }

        /// <summary>
        /// Gets the handle to the window represented by the object.
        /// </summary>
        /// <value>The handle.</value>
        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
