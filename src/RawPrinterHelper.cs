using System;
using System.IO;
using System.Runtime.InteropServices;


namespace TelroTra
{
    // Structure and API declarions:
    public class RawPrinterHelper
    {
        // Structure and API declarions:
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        #region API(Application Programming Interface)

        #region Open Printer API

        /// <summary>
        /// The OpenPrinter function retrieves a handle to the specified printer's print server,
        /// which can be the local print server or a remote print server with administrative privileges.
        /// </summary>
        /// <param name="szPrinter"> [in]Pointer to a null-terminated string that names the printer to open.
        /// If pDefault is NULL, or pDefault-pDatatype is NULL, this string must be a non-NULL pointer.</param>
        /// <param name="hPrinter"> [out]Pointer to a printer handle</param>
        /// <param name="pd"> [in]Printer defaults</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
           public static extern bool OpenPrinter(
            [MarshalAs(UnmanagedType.LPStr)] string szPrinter,
            out IntPtr hPrinter,
            IntPtr pd);
        #endregion

        #region Close Printer API
        /// <summary>
        /// The ClosePrinter function closes the specified printer object.
        /// </summary>
        /// <param name="hPrinter"> [in]Handle to the printer object to close. The OpenPrinter or
        /// AddPrinter function provides this handle</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);
        #endregion

        #region Start Document Printer API

        /// <summary>
        /// The StartDocPrinter function notifies the print spooler that a document is to be spooled for printing.
        /// </summary>
        /// <param name="hPrinter">[in] Handle to the printer</param>
        /// <param name="level">[in] Specifies the version of the structure to which pDocInfo points.</param>
        /// <param name="di">[in] oints to a DOC_INFO_1 structure that contains the document name, 
        /// the name of an output file, and the data type</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(
            IntPtr hPrinter,
            Int32 level,
            [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
        #endregion

        #region End Document Printer API
        /// <summary>
        /// The EndDocPrinter function ends a print job for the specified printer.
        /// </summary>
        /// <param name="hPrinter">[in] Handle to the printer. Use OpenPrinter to get the handle</param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);
        #endregion

        #region Start Page Printer API
        /// <summary>
        /// The StartPagePrinter function notifies the spooler that a page is about to be written.
        /// </summary>
        /// <param name="hPrinter">[in] Handle to the printer. Use OpenPrinter to get the handle</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);
        #endregion

        #region End Page Printer API
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);
        #endregion

        #region Write Printer API
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        #endregion

        #endregion API(Application Programming Interface)

        /// <summary>
        /// When the function is given a printer name and an unmanaged array
        /// of bytes, the function sends those bytes to the print queue.
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="pBytes"></param>
        /// <param name="dwCount"></param>
        /// <returns>true on success, false on failure</returns>
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, int dwCount)
        {
            Int32 dwError = 0, dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool success = false; // Assume failure unless you specifically succeed.

            di.pDocName = "RAW Document";
            di.pDataType = "RAW";

            // Open the printer.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                // Start a document.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    // Start a page.
                    if (StartPagePrinter(hPrinter))
                    {
                        // Write your bytes.
                        success = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            // If you did not succeed, GetLastError may give more information
            // about why not.
            if (success == false)
            {
                dwError = Marshal.GetLastWin32Error();
            }
            return success;
        }

        /// <summary> 
        /// /// This function opens a win32 file and then writes it /// directly to the printer as a RAW file.Note that it /// makes no attempt to convert ASCII text to the printer's /// code page. /// 
        /// </summary> 
        /// <param name="szPrinterName">Name of the printer to print to</param>
        /// <param name="szFileName">Name of the file to print. The file is assumed to be 
        /// RAW and is not interpretted in any way</param>
        /// <returns>true on success, false on failure</returns>
        public static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // Open the file. 
            FileStream fs = new FileStream(szFileName, FileMode.Open);
            // Create a BinaryReader on the file. 
            BinaryReader br = new BinaryReader(fs);
            // Dim an array of bytes big enough to hold the file's contents. 
            Byte[] bytes = new Byte[fs.Length];
            bool success = false;
            // Your unmanaged pointer. 
            IntPtr pUnmanagedBytes = new IntPtr(0);
            // So the unmanaged block is big enough for the printer spooler to access.
            int nLength = Convert.ToInt32(fs.Length);
            // Read the contents of the file into the array. 
            bytes = br.ReadBytes(nLength);
            // Allocate some unmanaged memory for those bytes. 
            pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            // Copy the managed byte array into the unmanaged array.
            Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
            // Send the unmanaged bytes to the printer. 
            success = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            // Free the unmanaged memory that you allocated earlier.
            Marshal.FreeCoTaskMem(pUnmanagedBytes);
            fs.Close();
            fs.Dispose();
            fs = null;
            return success;
        }


        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            IntPtr pBytes;
            Int32 dwCount;
            bool success = false;

            // How many characters are in the string?
            dwCount = szString.Length;
            // Assume that the printer is expecting ANSI text, and then convert
            // the string to ANSI text.
            pBytes = Marshal.StringToCoTaskMemAnsi(szString);
            // Send the converted ANSI string to the printer.
            success = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
            Marshal.FreeCoTaskMem(pBytes);
            return success;
        }


    }
}
