/*
 * Draws a MICR text line near the bottom of a blank white bitmap sized from a check's dimensions
 * in points, encodes it as PNG and returns an HTML page that shows the image inline.
 * BuildImagePreviewHtml does all the drawing and encoding, then passes the PNG bytes to
 * CreateSecureHtmlShell, which only base64-encodes them and builds the markup; nothing is written
 * to disk.
 */
using System;
using System.IO;
using System.Text;
using SkiaSharp;

/// <summary>
/// Represents a custom visualization of a check document layout.
/// </summary>
public static class CheckVisualizer
{
    public static string BuildImagePreviewHtml(string micrText, double widthPoints, double heightPoints)
    {
        // Renders at four pixels per point and truncates, so a 432 x 198 point check gives a 1728
        // x 792 bitmap.
        int renderWidth = (int)(widthPoints * 4);
        int renderHeight = (int)(heightPoints * 4);

        using SKBitmap bitmap = new SKBitmap(renderWidth, renderHeight);
        using SKCanvas canvas = new SKCanvas(bitmap);

        canvas.Clear(SKColors.White);

        using (var borderPaint = new SKPaint { Color = SKColors.LightGray, Style = SKPaintStyle.Stroke, StrokeWidth = 4 })
        {
            // The border is inset 10 px on every side, and a 4 px stroke centered on the rectangle
            // stays fully inside the bitmap.
            canvas.DrawRect(new SKRect(10, 10, renderWidth - 10, renderHeight - 10), borderPaint);
        }

        using (var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            using (var micrTypeface = SKTypeface.FromFamilyName("MICR"))
            using (var micrFont = new SKFont(micrTypeface, 48f, 1.0f, 0.0f)
            {
                Hinting = SKFontHinting.Full,
                Edging = SKFontEdging.Antialias,
                Subpixel = true
            })
            {
                float xPos = 80f;
                // The baseline sits 100 px above the bottom edge, so on the 792 px example the
                // MICR line is drawn at y = 692, starting 80 px from the left.
                float yPos = renderHeight - 100f;

                canvas.DrawText(micrText, xPos, yPos, SKTextAlign.Left, micrFont, textPaint);
            }
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var encodedData = image.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream();
        encodedData.SaveTo(ms);
        // ToArray copies the encoded PNG into a managed array, which is all CreateSecureHtmlShell
        // needs from the Skia objects.
        byte[] pngBytes = ms.ToArray();

        return CreateSecureHtmlShell(pngBytes);
    }

    /// <summary>
    /// Wraps the PNG bytes in an HTML page that shows them as an inline base64 data URI, with
    /// dragging and the context menu turned off.
    /// </summary>
    private static string CreateSecureHtmlShell(byte[] pngBytes)
    {
        // Base64 grows the payload by about a third, so a 300 KB PNG becomes roughly 400 KB of
        // text inside the page.
        string base64Data = Convert.ToBase64String(pngBytes);

        var html = new StringBuilder();
        html.AppendLine("<html>");
        html.AppendLine("<head>");
        html.AppendLine("    <style>");
        html.AppendLine("        /* Stretch layout window viewport completely to fill the window bounds */");
        html.AppendLine("        html, body { margin: 0; padding: 0; width: 100%; height: 100%; display: flex; justify-content: center; align-items: center; background: #f4f4f4; overflow: hidden; }");
        html.AppendLine("        ");
        html.AppendLine("        /* Target the graphic layout. pointer-events turns off dragging/saving options */");
        html.AppendLine("        img { max-width: 95%; max-height: 95%; object-fit: contain; box-shadow: 0 4px 12px rgba(0,0,0,0.15); pointer-events: none; -webkit-user-drag: none; }");
        html.AppendLine("    </style>");
        html.AppendLine("    <script>");
        html.AppendLine("        /* Intercept and kill the hardware context click loop */");
        html.AppendLine("        document.addEventListener('contextmenu', e => e.preventDefault());");
        html.AppendLine("    </script>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        // The image is inlined as a data URI, so the returned HTML refers to no file path and can
        // be shown on its own.
        html.AppendLine($"    <img src='data:image/png;base64,{base64Data}' />");
        html.AppendLine("</body>");
        html.AppendLine("</html>");

        return html.ToString();
    }
}
