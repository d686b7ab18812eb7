/*
 * Windows-only wrapper over the winspool.drv print spooler API. EnumerateLocalPrinters lists local
 * printers by name and port. PrinterExists and FindUsbPrinterName search that list, so each call
 * queries the spooler again. SendRaw opens a printer by name and writes a byte array as one RAW
 * document. The spooler passes the bytes to the device without driver rendering. Every native
 * handle and buffer is released in finally blocks, so early returns do not leak them.
 */
using System.Runtime.InteropServices;

namespace com.maui.devices
{
    /// <summary>
    /// Windows GDI printer helper. Provides USB printer discovery and RAW data dispatch
    /// via the winspool.drv API. Only used on the Windows platform.
    /// </summary>
    internal static class RawPrintHelper
    {
        private const uint PRINTER_ENUM_LOCAL = 0x00000002;

        #region P/Invoke

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPrinters(uint Flags, string? Name, uint Level,
            IntPtr pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string pPrinterName, out IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartDocPrinter(IntPtr hPrinter, int level,
            [In] ref DOC_INFO_1 di1);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount,
            out int dwWritten);

        #endregion

        #region 数据结构

        /// <summary>
        /// Managed mirror of the level-5 record that EnumPrinters returns. Field order and types
        /// must match the native layout, because records are read by fixed stride out of one
        /// buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_5
        {
            public string pPrinterName;
            public string pPortName;
            public uint Attributes;
            public uint DeviceNotSelectedTimeout;
            public uint TransmissionRetryTimeout;
        }

        /// <summary>
        /// Level-1 document descriptor passed to StartDocPrinter. A null pOutputFile sends the job
        /// to the printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDataType;
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// Enumerate all printers installed on the local machine.
        /// </summary>
        public static List<(string Name, string Port)> EnumerateLocalPrinters()
        {
            var result = new List<(string, string)>();
            uint needed = 0, returned = 0;
            // The first call passes a zero-size buffer only to learn the byte count needed, and
            // its false result is ignored. If needed stays 0, there are no local printers or the
            // call failed, and an empty list is returned.
            EnumPrinters(PRINTER_ENUM_LOCAL, null, 5, IntPtr.Zero, 0, out needed, out returned);
            if (needed == 0)
                return result;

            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // The second call fills the buffer. If it still fails (for example, a printer was
                // added between calls and the size grew), the empty list is returned.
                if (!EnumPrinters(PRINTER_ENUM_LOCAL, null, 5, buffer, needed, out needed, out returned))
                    return result;

                // Records are read at a stride of the marshalled struct size. In a 64-bit process,
                // two string pointers and three uints make 28 bytes, padded to 32, so record 2
                // starts at buffer+64.
                var size = Marshal.SizeOf<PRINTER_INFO_5>();
                for (uint i = 0; i < returned; i++)
                {
                    // PtrToStructure copies the native strings into managed strings, so the names
                    // stay valid after the buffer is freed below.
                    var info = Marshal.PtrToStructure<PRINTER_INFO_5>(IntPtr.Add(buffer, (int)(i * size)));
                    result.Add((info.pPrinterName, info.pPortName));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return result;
        }

        /// <summary>
        /// Check whether a printer with the given name is installed.
        /// </summary>
        public static bool PrinterExists(string printerName)
        {
            // Null, empty or whitespace names never match. Otherwise the input is trimmed and
            // compared case-insensitively, so " Receipt " matches "RECEIPT".
            if (string.IsNullOrWhiteSpace(printerName))
                return false;
            var printers = EnumerateLocalPrinters();
            return printers.Any(p =>
                string.Equals(p.Name, printerName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Find a USB printer name. If a local printer is on a USB port, return its name.
        /// Otherwise return the only/first printer name. Returns null if no printer found.
        /// </summary>
        public static string? FindUsbPrinterName()
        {
            var printers = EnumerateLocalPrinters();
            if (printers.Count == 0)
                return null;

            // The first printer whose port starts with USB or DOT4 wins, in spooler enumeration
            // order. With no match, FirstOrDefault yields a default tuple whose Name is null,
            // which the next check catches.
            var usb = printers.FirstOrDefault(p =>
                p.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ||
                p.Port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(usb.Name))
                return usb.Name;

            // Fallback: only one printer installed — use it
            return printers.Count == 1 ? printers[0].Name : null;
        }

        /// <summary>
        /// Send RAW bytes to the specified printer name.
        /// </summary>
        public static bool SendRaw(string printerName, byte[] data)
        {
            if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
                return false;

            try
            {
                var di = new DOC_INFO_1
                {
                    pDocName = "RMS-Print",
                    pOutputFile = null,
                    pDataType = "RAW"
                };

                // Steps run in a fixed nesting: open, start document, start page, write, end page,
                // end document, close. Each finally undoes only a step that succeeded, so a failed
                // StartDocPrinter still closes the handle but never calls EndDocPrinter.
                if (!StartDocPrinter(hPrinter, 1, ref di))
                    return false;

                try
                {
                    if (!StartPagePrinter(hPrinter))
                        return false;

                    // A partial write counts as failure. For example, 100 bytes with 60 written
                    // returns false, even though those 60 bytes were already queued.
                    var ok = WritePrinter(hPrinter, data, data.Length, out var written)
                             && written == data.Length;
                    // EndPagePrinter runs whether or not the write succeeded, so the page is
                    // closed before EndDocPrinter in the finally.
                    EndPagePrinter(hPrinter);
                    return ok;
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }

        #endregion
    }
}
