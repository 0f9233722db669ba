/*
 * Prints an existing PDF to a named printer, choosing the mechanism by operating system. On
 * Windows a PrintDocument asks for pages one at a time, and PdfiumPrinter rasterizes each page at
 * the printer's DPI. On macOS and Linux the file is handed to the lp command and its exit code is checked,
 * while any other platform throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

public static class PrinterService
{
    public static void Print(string printerName, string pdfFilePath)
    {
        if (string.IsNullOrWhiteSpace(pdfFilePath) || !File.Exists(pdfFilePath))
        {
            throw new FileNotFoundException("Printing requires a valid PDF file path.", pdfFilePath);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            PrintOnWindows(pdfFilePath, printerName);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            PrintWithLp(pdfFilePath, printerName);
        }
        else
        {
            throw new PlatformNotSupportedException("Printing is only supported on Windows, macOS and Linux.");
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void PrintOnWindows(string pdfFilePath, string printerName)
    {
        // Pass the source path, document metadata, and destination printer to
        // native Win32 printing code. Page splitting/rasterization remains in PDFium.
        int pageCount = PdfiumPrinter.GetPageCount(pdfFilePath);
        // Captured by the PrintPage handler below; it counts the pages already sent and decides
        // HasMorePages.
        int nextPageIndex = 0;

        using PrintDocument printDocument = new PrintDocument();
        printDocument.PrinterSettings.PrinterName = printerName;
        printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        printDocument.PrintPage += (sender, e) =>
        {
            if (e == null)
            {
                return;
            }

            // Covers a PDF with zero pages: the first PrintPage call then draws nothing and ends
            // the job.
            if (nextPageIndex >= pageCount)
            {
                e.HasMorePages = false;
                return;
            }

            if (e.Graphics != null)
            {
                using Bitmap pageBitmap = PdfiumPrinter.RenderPageToBitmap(pdfFilePath, nextPageIndex, e.Graphics.DpiX, e.Graphics.DpiY);
                e.Graphics.DrawImageUnscaled(pageBitmap, 0, 0);
            }

            nextPageIndex++;
            // For a 3-page file the handler runs three times; after the third call nextPageIndex
            // is 3, HasMorePages becomes false and the job ends.
            e.HasMorePages = nextPageIndex < pageCount;
        };

        printDocument.Print();
    }

    private static void PrintWithLp(string filePath, string printerName)
    {
        ProcessStartInfo processStartInfo = new ProcessStartInfo();
        processStartInfo.FileName = "lp";
        // A null printer name leaves out the destination, so lp prints to the default printer.
        // ArgumentList passes each value as its own argument, so names and paths with spaces need
        // no quoting.
        if (printerName != null)
        {
            processStartInfo.ArgumentList.Add("-d");
            processStartInfo.ArgumentList.Add(printerName);
        }
        processStartInfo.ArgumentList.Add(filePath);
        processStartInfo.UseShellExecute = false;
        processStartInfo.CreateNoWindow = true;
        processStartInfo.RedirectStandardError = true;

        using var process = Process.Start(processStartInfo);
        if (process == null)
        {
            throw new InvalidOperationException("Failed to start the native 'lp' process.");
        }

        process.WaitForExit();
        // Standard error is read only after a non-zero exit, and its text is put into the
        // exception message.
        if (process.ExitCode != 0)
        {
            string errorDetails = process.StandardError?.ReadToEnd() ?? "Unknown CUPS error.";
            throw new InvalidOperationException("'lp' utility failed to queue the file. Details: " + errorDetails);
        }
    }
}
