/*
 * Sends the bytes of a file unchanged to a named Windows printer through the winspool spooler API,
 * for example an ESC/POS command stream. Main reads the file, opens the printer, starts a document
 * by trying each entry of DATA_TYPES in order until the spooler accepts one, writes the whole
 * buffer as one page, then closes the handle. The exit code is 0 with "PRINT_OK" on standard
 * output, 1 for any failure and 2 for missing arguments. Diagnostics go to standard error,
 * prefixed "PRINT_ERROR:" or "INFO:".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

class ElriTia
{
    [DllImport("winspool.drv", EntryPoint="OpenPrinter", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.drv", EntryPoint="StartDocPrinter", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern int StartDocPrinter(IntPtr h, int level, DOCINFO di);

    [DllImport("winspool.drv", EntryPoint="StartPagePrinter", SetLastError=true)]
    static extern bool StartPagePrinter(IntPtr h);

    [DllImport("winspool.drv", EntryPoint="WritePrinter", SetLastError=true)]
    static extern bool WritePrinter(IntPtr h, IntPtr buf, int cb, out int written);

    [DllImport("winspool.drv", EntryPoint="EndPagePrinter", SetLastError=true)]
    static extern bool EndPagePrinter(IntPtr h);

    [DllImport("winspool.drv", EntryPoint="EndDocPrinter", SetLastError=true)]
    static extern bool EndDocPrinter(IntPtr h);

    [DllImport("winspool.drv", EntryPoint="ClosePrinter", SetLastError=true)]
    static extern bool ClosePrinter(IntPtr h);

    /// <summary>
    /// Order matters: plain "RAW" is tried first and the null entry last, so the first datatype the
    /// driver accepts is the one used.
    /// </summary>
    static readonly string[] DATA_TYPES = new string[] {
        "RAW",
        "RAW [FF appended]",
        "RAW [FF auto]",
        null  // indica "usar o padrão do driver" no StartDocPrinter
    };

    /// <summary>
    /// Marshalled as DOC_INFO_1 for StartDocPrinter level 1, so the field order must match that
    /// struct. pOutputFile stays null so the job goes to the printer's port rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    class DOCINFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName = "Sollavik";
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;

        public DOCINFO(string dataType)
        {
            pDataType = dataType;
        }
    }

    /// <summary>
    /// Only the first two arguments are read; any extra ones are ignored.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Uso: ElriTia.exe \"Nome da Impressora\" \"arquivo.bin\"");
            return 2;
        }

        string printerName = args[0];
        string dataPath = args[1];

        try
        {
            // A read failure, such as a missing file or no access, lands in the outer catch as
            // exit code 1 before any printer is opened.
            byte[] data = File.ReadAllBytes(dataPath);

            IntPtr h;
            if (!OpenPrinter(printerName, out h, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
            Console.Error.WriteLine("PRINT_ERROR: OpenPrinter falhou - impressora '" + printerName + "' nao encontrada ou offline. (Win32Error=" + err + ")");
                return 1;
            }

            // This finally closes the handle on every path after a successful open, including the
            // early returns inside it.
            try
            {
                // Tenta cada data type em sequência até um funcionar
                int job = 0;
                string usedType = null;
                foreach (string dt in DATA_TYPES)
                {
                    DOCINFO di = new DOCINFO(dt);
                    job = StartDocPrinter(h, 1, di);
                    // A positive value is the job id. On zero, the error code is read right away,
                    // before any other call can overwrite it.
                    if (job > 0)
                    {
                        usedType = dt ?? "(padrao)";
                        break;
                    }
                    int err = Marshal.GetLastWin32Error();
                    // 1804 = ERROR_INVALID_DATATYPE — tenta o próximo
                    if (err != 1804)
                    {
                        Console.Error.WriteLine("PRINT_ERROR: StartDocPrinter falhou com tipo '" + (dt ?? "null") + "'. Win32Error=" + err);
                        return 1;
                    }
                }
                // Job is still zero here only when every datatype failed with 1804.
                if (job <= 0)
                {
                    Console.Error.WriteLine("PRINT_ERROR: Nenhum data type suportado pelo driver (RAW, RAW [FF appended], RAW [FF auto], padrao). O driver pode ser host-based ou incompativel com ESC/POS direto.");
                    return 1;
                }

                Console.Error.WriteLine("INFO: Usando data type: " + usedType);

                StartPagePrinter(h);

                // WritePrinter takes a raw pointer, so the managed array is copied into unmanaged
                // memory first. The finally frees that memory even when the write fails.
                IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(data.Length);
                try
                {
                    Marshal.Copy(data, 0, pUnmanagedBytes, data.Length);
                    int written;
                    // One call sends the whole file, and written is logged as the spooler reports
                    // it.
                    bool ok = WritePrinter(h, pUnmanagedBytes, data.Length, out written);
                    if (!ok)
                    {
                        Console.Error.WriteLine("PRINT_ERROR: WritePrinter falhou. Win32Error=" + Marshal.GetLastWin32Error());
                        return 1;
                    }
                    Console.Error.WriteLine("INFO: WritePrinter OK, bytes escritos: " + written);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);
                }

                EndPagePrinter(h);
                EndDocPrinter(h);
            }
            finally
            {
                ClosePrinter(h);
            }

            // Reached only after the handle is closed; a failed WritePrinter returns before this
            // line.
            Console.WriteLine("PRINT_OK");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("PRINT_ERROR: " + ex.Message);
            return 1;
        }
    }
}
