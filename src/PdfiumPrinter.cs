/*
 * Wraps the native PDFium library through P/Invoke to count a PDF's pages and to rasterize single
 * pages into GDI+ bitmaps for Windows printing. Both public methods first call
 * EnsureLibraryInitialized and then open the document by path. They release every native handle
 * they acquire in nested finally blocks, in reverse order: bitmap, page, document. No handle is
 * kept between calls, so each page render reopens and reparses the file.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class PdfiumPrinter
{
    /// <summary>
    /// Render flag passed to FPDF_RenderPageBitmap so PDFium renders the page for print output
    /// rather than for screen display.
    /// </summary>
    private const int FPDF_PRINTING = 0x0800;

    // WinForms PrintDocument consumes GDI bitmaps in 32-bit BGRA order. Requesting
    // this layout from PDFium removes per-pixel swizzling before Graphics.DrawImage.
    private const int FPDFBitmap_BGRA = 4;
    /// <summary>
    /// Set once FPDF_InitLibrary has run, so later calls skip initialization for the rest of the
    /// process lifetime.
    /// </summary>
    private static bool _libraryInitialized;

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_InitLibrary();

    [DllImport("pdfium", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr FPDF_LoadDocument(string file_path, string password);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDF_GetPageCount(IntPtr document);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_ClosePage(IntPtr page);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr first_scan, int stride);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

    [DllImport("pdfium", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    /// <summary>
    /// Bound under a different managed name; it returns a pointer to the pixel memory PDFium
    /// allocated for the bitmap.
    /// </summary>
    [DllImport("pdfium", EntryPoint = "FPDFBitmap_GetBuffer", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr GetBitmapBuffer(IntPtr bitmap);

    private static void EnsureLibraryInitialized()
    {
        if (_libraryInitialized)
        {
            return;
        }

        // Native libraries require one-off runtime initialization before
        // FPDF_LoadDocument is allowed to perform any PDF parsing work.
        FPDF_InitLibrary();
        _libraryInitialized = true;
    }

    public static int GetPageCount(string pdfFilePath)
    {
        EnsureLibraryInitialized();

        // PDFium receives a native file path directly.
        IntPtr doc = FPDF_LoadDocument(pdfFilePath, null);

        // A zero handle means PDFium could not open or parse the file, and the path goes into the
        // exception so the caller can report which file failed.
        if (doc == System.IntPtr.Zero)
        {
            throw new InvalidOperationException("PDFium failed to load PDF: " + pdfFilePath);
        }

        try
        {
            return FPDF_GetPageCount(doc);
        }
        finally
        {
            FPDF_CloseDocument(doc);
        }
    }

    /// <summary>
    /// Renders a zero-based page at the printer DC resolution. PDF points are
    /// fixed-size units, so converting them through the printer DPI keeps the
    /// whole page, including bottom MICR lines, inside the printable area.
    /// </summary>
    public static Bitmap RenderPageToBitmap(string pdfFilePath, int pageIndex, float dpiX, float dpiY)
    {
        EnsureLibraryInitialized();

        IntPtr doc = FPDF_LoadDocument(pdfFilePath, null);
        if (doc == System.IntPtr.Zero)
        {
            throw new InvalidOperationException("PDFium failed to load PDF for printing: " + pdfFilePath);
        }

        try
        {
            IntPtr page = FPDF_LoadPage(doc, pageIndex);
            if (page == System.IntPtr.Zero)
            {
                throw new InvalidOperationException($"PDFium failed to load page {pageIndex} of: {pdfFilePath}");
            }

            try
            {
                // PDF sizes are in points, 72 per inch. A 612 x 792 point page is 8.5 x 11 inches,
                // which at 600 DPI rounds to 5100 x 6600 pixels.
                double widthInInches = FPDF_GetPageWidthF(page) / 72.0;
                double heightInInches = FPDF_GetPageHeightF(page) / 72.0;
                int renderWidth = (int)Math.Round(widthInInches * dpiX);
                int renderHeight = (int)Math.Round(heightInInches * dpiY);

                // first_scan=IntPtr.Zero asks PDFium to allocate the BGRA pixels.
                IntPtr pdfiumBitmap = FPDFBitmap_CreateEx(renderWidth, renderHeight, FPDFBitmap_BGRA, IntPtr.Zero, 0);
                if (pdfiumBitmap == System.IntPtr.Zero)
                {
                    throw new InvalidOperationException($"PDFium failed to allocate a {renderWidth}x{renderHeight} render bitmap.");
                }

                try
                {
                    // Fills the bitmap with opaque white before rendering, so page areas PDFium
                    // does not paint come out white.
                    FPDFBitmap_FillRect(pdfiumBitmap, 0, 0, renderWidth, renderHeight, 0xFFFFFFFF);
                    // Rotation 0 keeps the page upright, and the render area is the full bitmap so
                    // the page fills it exactly.
                    FPDF_RenderPageBitmap(pdfiumBitmap, page, 0, 0, renderWidth, renderHeight, 0, FPDF_PRINTING);

                    Bitmap bitmap = new Bitmap(renderWidth, renderHeight, PixelFormat.Format32bppArgb);
                    // Stamping the printer DPI on the bitmap makes its physical size match the PDF
                    // page: 5100 pixels at 600 DPI is 8.5 inches.
                    bitmap.SetResolution(dpiX, dpiY);

                    BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, renderWidth, renderHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // For the 5100 x 6600 example the stride is 5100 x 4 = 20400 bytes, giving
                        // 134,640,000 bytes. The pixels pass through a managed array because
                        // Marshal.Copy only copies between unmanaged memory and managed arrays.
                        int byteCount = bitmapData.Stride * renderHeight;
                        byte[] buffer = new byte[byteCount];
                        Marshal.Copy(GetBitmapBuffer(pdfiumBitmap), buffer, 0, byteCount);
                        Marshal.Copy(buffer, 0, bitmapData.Scan0, byteCount);
                    }
                    finally
                    {
                        // UnlockBits runs even if a copy throws, so the GDI+ bitmap is not left
                        // locked.
                        bitmap.UnlockBits(bitmapData);
                    }

                    // The caller owns and disposes the returned Bitmap; only the PDFium bitmap,
                    // page and document are released here.
                    return bitmap;
                }
                finally
                {
                    FPDFBitmap_Destroy(pdfiumBitmap);
                }
            }
            finally
            {
                FPDF_ClosePage(page);
            }
        }
        finally
        {
            FPDF_CloseDocument(doc);
        }
    }
}
