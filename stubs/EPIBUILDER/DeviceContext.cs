// Stand-in for the device context that the host hands to Draw as a 32-bit HDC: a bitmap to draw on.
// Under Mono an HDC is libgdiplus's native graphics, which Graphics.FromHdc reads to draw on the same
// bitmap. On 64-bit it does not fit an Int32, so its first bytes are copied to a page at a low address.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EPIBUILDER
{
    public class DeviceContext : IDisposable
    {
        const int PROT_READ = 1, PROT_WRITE = 2, MAP_PRIVATE = 2, MAP_ANONYMOUS = 0x20;
        const int PAGE = 4096, COPIED = 256;

        [DllImport("libc")]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);
        [DllImport("libc")]
        static extern int munmap(IntPtr addr, UIntPtr length);

        readonly Graphics graphics;
        readonly IntPtr hdc;
        readonly IntPtr page;

        /// <summary>
        /// The handle for the plug-in's Draw.
        /// </summary>
        public readonly Int32 Handle;

        public DeviceContext(Bitmap bitmap)
        {
            graphics = Graphics.FromImage(bitmap);
            hdc = graphics.GetHdc();
            page = mmap(new IntPtr(0x10000000), new UIntPtr(PAGE), PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, IntPtr.Zero);
            if (page.ToInt64() <= 0 || page.ToInt64() > Int32.MaxValue)
            {
                throw new InvalidOperationException("No low page for a 32-bit device context");
            }
            byte[] copy = new byte[COPIED];
            Marshal.Copy(hdc, copy, 0, COPIED);
            Marshal.Copy(copy, 0, page, COPIED);
            Handle = page.ToInt32();
        }

        public void Dispose()
        {
            graphics.ReleaseHdc(hdc);
            graphics.Dispose();
            munmap(page, new UIntPtr(PAGE));
        }
    }
}
