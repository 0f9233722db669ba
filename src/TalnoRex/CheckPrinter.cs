/*
 * Lays out one Letter-size check page with PDFsharp, saves the PDF to the cache folder and renders
 * each page to a 300 DPI PNG. CreateCheckPDF drives the work: it installs the global font
 * resolver, then places text fields and rules at fixed positions given in hundredths of an inch
 * and scaled to points by pc. After that it draws the MICR strip, two voucher stubs and up to five
 * optional text rows. Helpers clip or word-wrap text inside rectangles and spell the amount in
 * words. drawMicr rasterizes the MICR line through SkiaSharp using font bytes fetched from that
 * same global resolver, so the resolver must be set before drawMicr runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Avalonia.Media.Imaging;
using SkiaSharp;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace TalnoRex
{
    public class CheckPrinter
    {
        private const bool DEBUG = false;

        /// <summary>
        /// Paints a fixed red caption on a 500×300 pixel off-white Skia bitmap, encodes it as PNG
        /// and places it on the page with its top-left corner at (50, 50) points.
        /// </summary>
        private static void DrawDynamicImage(XGraphics gfx)
        {
            using var bitmap = new SKBitmap(500, 300, false);
            using var skCanvas = new SKCanvas(bitmap);
            skCanvas.Clear(SKColors.WhiteSmoke);

            using var paint = new SKPaint();
            paint.Color = SKColors.Crimson;
            paint.IsAntialias = true;
            using var typeface = SKTypeface.FromFamilyName("Arial");
            using var font = new SKFont(typeface, 24);
            skCanvas.DrawText("Rendered Everywhere via Skia!", 50, 150, SKTextAlign.Left, font, paint);

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var pdfStream = new MemoryStream();
            data.SaveTo(pdfStream);
            // SaveTo leaves the position after the PNG bytes; rewinding lets XImage read the image
            // from its first byte.
            pdfStream.Position = 0; 
            using var xImage = XImage.FromStream(pdfStream);
            
            gfx.DrawImage(xImage, 50, 50); 
        }

        /// <summary>
        /// Converts layout units to PDF points at 72 per 100, so layout values act as hundredths of
        /// an inch: pc(100) is 72 points (one inch) and pc(25) is 18 points.
        /// </summary>
        protected static double pc(double input)
        {
            return (input / 100 * 72);
        }

        /// <summary>
        /// Draws text inside a rectangle with the clip narrowed to that rectangle, so overlong text
        /// is cut at the edge instead of running into neighbouring fields. Save and Restore bracket
        /// the clip so that later drawing on the page is not clipped.
        /// </summary>
        private static void DrawStringClipped(XGraphics gfx, string text, XFont font,
            XBrush brush, XRect rect, XStringFormat format)
        {
            var state = gfx.Save();
            gfx.IntersectClip(rect);
            gfx.DrawString(text, font, brush, rect, format);
            gfx.Restore(state);
        }

        /// <summary>
        /// Used by DrawStringWrapped for its line advance and by the voucher layout for its box
        /// height, so a box of two line heights holds exactly two wrapped lines.
        /// </summary>
        private static double GetWrappedLineHeight(XFont font)
        {
            return font.GetHeight() * 1.15;
        }

        /// <summary>
        /// Greedy word wrap: words join the current line until its measured width would exceed the
        /// rectangle, then the line is drawn and a new one starts one line height lower. Lines that
        /// fall below the rectangle are still drawn but clipped away, so text past the box height
        /// does not show.
        /// </summary>
        private static void DrawStringWrapped(XGraphics gfx, string text, XFont font,
            XBrush brush, XRect rect, XStringFormat format)
        {
            // Returns before touching the graphics state, so null or empty text draws nothing and
            // leaves the clip untouched.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var state = gfx.Save();
            gfx.IntersectClip(rect);

            var lineHeight = GetWrappedLineHeight(font);
            var y = rect.Y;

            // CRLF and lone CR become LF first, so every line-break style splits into the same
            // paragraphs.
            foreach (string paragraph in
                     text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                // Splitting on single spaces yields empty entries for runs of spaces; they join
                // the line as extra spaces rather than being dropped.
                var words = paragraph.Split(' ');
                var currentLine = "";

                foreach (string word in words)
                {
                    var candidate = currentLine.Length == 0 ? word : currentLine + " " + word;
                    var candidateWidth = gfx.MeasureString(candidate, font).Width;

                    // The non-empty check lets a single word wider than the box go on its own
                    // line, where it is clipped, instead of first emitting an empty line.
                    if (candidateWidth > rect.Width && currentLine.Length > 0)
                    {
                        gfx.DrawString(currentLine, font, brush,
                            new XRect(rect.X, y, rect.Width, lineHeight), format);
                        currentLine = word;
                        y += lineHeight;
                    }
                    else
                    {
                        currentLine = candidate;
                    }
                }


                if (currentLine.Length > 0)
                {
                    gfx.DrawString(currentLine, font, brush,
                        new XRect(rect.X, y, rect.Width, lineHeight), format);
                }

                // Every paragraph, even an empty one, advances one line, so a blank line in the
                // text leaves a blank row.
                y += lineHeight;
            }

            gfx.Restore(state);
        }

        /// <summary>
        /// Builds the check and returns the path of the saved PDF together with one PNG byte array
        /// per page that rendered.
        /// </summary>
        public static (string, List<byte[]>) CreateCheckPDF(CheckInfo check)
        {
            // For correct rendering, a WinForms or WPF application must provide a custom font resolver.
            Log.Info("Configuring font resolver.");
            // Assigned for the whole process; drawMicr later reads this same resolver to get the
            // MICR font bytes, so this assignment must come before any drawing.
            GlobalFontSettings.FontResolver = EZFontResolver.Get;

            Log.Info("Building PDF Sample");

            // Create a new PDF document
            using PdfDocument document = new PdfDocument();
            // Set properties, e.g. the outline characters below are part of the document metadata and can be read
            //  by PDF readers in the viewer's title bar etc.
            document.Info.Title = "Created with PDFsharp";
            document.Info.Subject = "Just a simple Hello-World program.";
            PdfPage page = document.AddPage();
            page.Size = PageSize.Letter;
            page.Orientation = PageOrientation.Portrait;
            // Every position adds these offsets before scaling; both are zero, and changing either
            // moves the whole layout together.
            double positionOffsetLeftRight = 0;
            double positionOffsetUpDown = 0;
            var fill = new HatchBrush(XColor.FromKnownColor(XKnownColor.Gainsboro),
                XColor.FromKnownColor(XKnownColor.LightGray));
            // Pen widths also go through pc: 1 unit is 0.72 points and 2 units are 1.44 points.
            var outline = new XPen(XColor.FromKnownColor(XKnownColor.Black), pc(1));
            var outlineBold = new XPen(XColor.FromKnownColor(XKnownColor.Black), pc(2));
            // The dotted, heavier pen outlines the figure-amount box drawn near the end of the
            // layout.
            outlineBold.DashStyle = XDashStyle.Dot;
            var voidLine = new XPen(XColor.FromKnownColor(XKnownColor.Gainsboro), pc(1));
            XFont fontASmall = new XFont("Microsoft Sans Serif", 8);
            XFont fontSmall = new XFont("Arial", 8);
            XFont fontSmallUnderline = new XFont("Arial", 8, XFontStyleEx.Underline);
            XFont fontMedium = new XFont("Times New Roman", 12);
            XFont fontLarge = new XFont("Arial", 13, XFontStyleEx.Bold);
            XFont fontExtraLarge = new XFont("Arial", 16);
            XFont font95 = new XFont("Arial", 9.5);
            XFont font9 = new XFont("Arial", 9);
            XFont fontTopLine = new XFont("Arial", 9.5, XFontStyleEx.Bold);
            XFont fontMICR = new XFont("Microsoft Sans Serif", 6);
            XStringFormat right = new XStringFormat()
                { Alignment = XStringAlignment.Far };
            XStringFormat center = new XStringFormat()
                { Alignment = XStringAlignment.Center };
            XStringFormat left = new XStringFormat()
                { Alignment = XStringAlignment.Near};

            XGraphics gPage = XGraphics.FromPdfPage(page);

            // Formats with the current culture's currency pattern and drops the first character,
            // which removes a leading one-character symbol such as "$"; a "$" is drawn separately
            // beside the box. Example: 1234.56 gives "$1,234.56", then "1,234.56", padded on the
            // left to "    1,234.56" (12 characters).
            string amount = check.PaymentAmount.ToString("c").Substring(1).PadLeft(12, ' ');
            string cityStateZip = $"{check.City}, {check.StateProvince} {check.ZipCode}";
            // With every part empty the string is ",  " (3 characters); anything shorter than 5
            // characters counts as missing, so a bare comma is not printed.
            if (cityStateZip.Length < 5)
            {
                cityStateZip = string.Empty;
            }

            gPage.DrawString(check.CheckTopLeftString, fontSmall, XBrushes.Black, pc(positionOffsetLeftRight + 20),
                pc(positionOffsetUpDown + 12), left);
            gPage.DrawString(check.CheckTopRightString, fontSmall, XBrushes.Black, pc(positionOffsetLeftRight + 800),
                pc(positionOffsetUpDown + 12), right);
            gPage.DrawString(check.RoutingCode, fontSmallUnderline, XBrushes.Black, pc(positionOffsetLeftRight + 620),
                pc(positionOffsetUpDown + 28), center);
            gPage.DrawString(check.ABAnumber, fontSmall, XBrushes.Black, pc(positionOffsetLeftRight + 620),
                pc(positionOffsetUpDown + 41), center);
            gPage.DrawString(check.CompanyName, fontLarge, XBrushes.Black, pc(positionOffsetLeftRight + 279),
                pc(positionOffsetUpDown + 27), center);
            gPage.DrawString(check.Street, font95, XBrushes.Black, pc(positionOffsetLeftRight + 279),
                pc(positionOffsetUpDown + 45), center);
            // The payee box runs from 95 to 650, ending before the "$" at 666, and clips longer
            // names.
            DrawStringClipped(gPage, check.Payee, fontMedium, XBrushes.Black,
                new XRect(pc(positionOffsetLeftRight + 95),
                    pc(positionOffsetUpDown + 114), pc(555), pc(18)),
                left);
            // The extra 3.3 points nudge the right-aligned check number slightly left of the 800
            // mark; the stubs repeat the same shift.
            gPage.DrawString(check.CheckNumber.ToString(), fontExtraLarge, XBrushes.Black,
                pc(positionOffsetLeftRight + 800) - 3.3,
                pc(positionOffsetUpDown + 46),
                right);
            gPage.DrawString(check.CheckDate.ToShortDateString(), fontMedium, XBrushes.Black,
                pc(positionOffsetLeftRight + 732),
                pc(positionOffsetUpDown + 83),
                center);
            DrawStringClipped(gPage, amount, fontMedium, XBrushes.Black,
                new XRect(pc(positionOffsetLeftRight + 680), pc(positionOffsetUpDown + 113),
                    pc(102), pc(18)), right);
            // The words are padded with dashes to 200 characters and clipped to the 715-unit line,
            // so dashes fill the rest of the line whatever the amount.
            DrawStringClipped(gPage, writtenAmount(check.PaymentAmount),
                fontMedium, XBrushes.Black,
                new XRect(pc(positionOffsetLeftRight + 22), pc(positionOffsetUpDown + 147),
                    pc(715), pc(18)), left);
            gPage.DrawString(check.BankName, fontTopLine, XBrushes.Black,
                pc(positionOffsetLeftRight + 27), pc(positionOffsetUpDown + 180), left);
            gPage.DrawString(check.tbl_BankAccounts_Street, font95, XBrushes.Black,
                pc(positionOffsetLeftRight + 27), pc(positionOffsetUpDown + 196), left);

            gPage.DrawString(check.AuxTitle1, fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 306), pc(positionOffsetUpDown + 195), right);
            gPage.DrawString(check.AuxTitle2, fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 590), pc(positionOffsetUpDown + 193), right);
            gPage.DrawString(check.CauseNo, font95, XBrushes.Black,
                pc(positionOffsetLeftRight + 316), pc(positionOffsetUpDown + 195), left);
            gPage.DrawString(check.TaxWarrantNo, font95, XBrushes.Black,
                pc(positionOffsetLeftRight + 600), pc(positionOffsetUpDown + 195), left);
            gPage.DrawString(check.VoidAfterLine1, fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 408), pc(positionOffsetUpDown + 219), center);
            gPage.DrawString(check.VoidAfterLine2, fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 408), pc(positionOffsetUpDown + 233), center);

            gPage.DrawString(check.CheckMemo,
                fontMedium, XBrushes.Black, pc(positionOffsetLeftRight + 50),
                pc(positionOffsetUpDown + 257), left);
            gPage.DrawString(check.SignatureLineWording, fontMICR, XBrushes.Black,
                pc(positionOffsetLeftRight + 790), pc(positionOffsetUpDown + 276), right);
            // Only the empty string takes the shorter layout, so a null suite takes this branch. A
            // suite adds a row under the street, pushing city/state/zip and phone down by 13
            // units.
            if (check.Suite != "")
            {
                gPage.DrawString(check.Suite, font95, XBrushes.Black,
                    pc(positionOffsetLeftRight + 279),
                    pc(positionOffsetUpDown + 58), center);
                gPage.DrawString(check.CityStateZipCode, font95, XBrushes.Black,
                    pc(positionOffsetLeftRight + 279),
                    pc(positionOffsetUpDown + 71), center);
                gPage.DrawString(check.PhoneNumber, font9, XBrushes.Black,
                    pc(positionOffsetLeftRight + 279),
                    pc(positionOffsetUpDown + 85), center);
            }
            else
            {
                gPage.DrawString(check.CityStateZipCode, font95, XBrushes.Black,
                    pc(positionOffsetLeftRight + 279),
                    pc(positionOffsetUpDown + 58), center);
                gPage.DrawString(check.PhoneNumber, font9, XBrushes.Black,
                    pc(positionOffsetLeftRight + 279),
                    pc(positionOffsetUpDown + 72), center);
            }

            // Same 13-unit shift for the bank block. The city/state/zip printed here is
            // cityStateZip built above from City, StateProvince and ZipCode, while the company
            // block prints CityStateZipCode as given.
            if (check.tbl_BankAccounts_Suite != "")
            {
                gPage.DrawString(check.tbl_BankAccounts_Suite, font95, XBrushes.Black,
                    pc(positionOffsetLeftRight + 27),
                    pc(positionOffsetUpDown + 209),
                    left);
                gPage.DrawString(cityStateZip, font95, XBrushes.Black,
                    pc(positionOffsetLeftRight + 27),
                    pc(positionOffsetUpDown + 222),
                    left);
            }
            else
            {
                gPage.DrawString(cityStateZip, font95, XBrushes.Black,
                    pc(positionOffsetLeftRight + 27), pc(positionOffsetUpDown + 209), left);
            }

            // The MICR strip sits 139 units from the left and 300 down, plus the per-check MICR
            // offsets in the same hundredth units, so the line can be nudged to match the paper.
            if (check.PrintMICRline)
            {
                double xMicrOffset = check.MICRoffsetLeftRight;
                double yMicrOffset = check.MICRoffsetUpDown;
                drawMicr(gPage, parseMicr(check), pc(positionOffsetLeftRight + 139 + xMicrOffset),
                    pc(positionOffsetUpDown + 300 + yMicrOffset));
            }

            // The voucher box is two wrapped lines of the medium font tall; a third line is
            // clipped.
            var voucherLineHeight = GetWrappedLineHeight(fontMedium) * 2;

            // i takes 0 and then 367 (734 fails the test), so two identical stubs are drawn 3.67
            // inches apart below the check.
            for (double i = 0; i < 400; i += 367)
            {
                gPage.DrawString(check.CompanyName, fontLarge, XBrushes.Black,
                    pc(positionOffsetLeftRight + 30),
                    pc(positionOffsetUpDown + 375 + i), left);

                gPage.DrawString(check.CheckDate.ToShortDateString(), fontMedium, XBrushes.Black,
                    pc(positionOffsetLeftRight + 578),
                    pc(positionOffsetUpDown + 373 + i), center);

                gPage.DrawString(check.CheckNumber.ToString(), fontExtraLarge, XBrushes.Black,
                    pc(positionOffsetLeftRight + 800) - 3.3,
                    pc(positionOffsetUpDown + 374 + i), right);

                gPage.DrawString(check.Payee, fontMedium, XBrushes.Black,
                    pc(positionOffsetLeftRight + 59),
                    pc(positionOffsetUpDown + 397 + i), left);

                gPage.DrawString(check.PaymentAmount.ToString("c"), fontMedium, XBrushes.Black,
                    pc(positionOffsetLeftRight + 782),
                    pc(positionOffsetUpDown + 413 + i), right);

                DrawStringWrapped(gPage, check.Voucher, fontMedium, XBrushes.Black,
                    new XRect(pc(positionOffsetLeftRight + 25), pc(positionOffsetUpDown + 430 + i),
                        pc(775), voucherLineHeight), left);

                gPage.DrawString(check.CheckMemo, fontMedium, XBrushes.Black,
                    pc(positionOffsetLeftRight + 50),
                    pc(positionOffsetUpDown + 631 + i), left);
            }

            // Optional text starts 20 units below the first stub's voucher box and is not repeated
            // on the second stub.
            XPoint opt = new XPoint(pc(positionOffsetLeftRight + 25),
                pc(positionOffsetUpDown + 430) + voucherLineHeight + pc(20));
            // Rows 0 to 4 sit 28 units apart below opt; an empty text is skipped but keeps its
            // row, so later rows do not move up.
            optionalText(gPage, 0, opt,
                check.OptionalText1_font, check.OptionalText1_fontSize, check.OptionalText1_justified,
                check.OptionalText1_bold, check.OptionalText1_italics, check.OptionalText1_underlined,
                check.OptionalText1);
            optionalText(gPage, 1, opt,
                check.OptionalText2_font, check.OptionalText2_fontSize, check.OptionalText2_justified,
                check.OptionalText2_bold, check.OptionalText2_italics, check.OptionalText2_underlined,
                check.OptionalText2);
            optionalText(gPage, 2, opt,
                check.OptionalText3_font, check.OptionalText3_fontSize, check.OptionalText3_justified,
                check.OptionalText3_bold, check.OptionalText3_italics, check.OptionalText3_underlined,
                check.OptionalText3);
            optionalText(gPage, 3, opt,
                check.OptionalText4_font, check.OptionalText4_fontSize, check.OptionalText4_justified,
                check.OptionalText4_bold, check.OptionalText4_italics, check.OptionalText4_underlined,
                check.OptionalText4);
            optionalText(gPage, 4, opt,
                check.OptionalText5_font, check.OptionalText5_fontSize, check.OptionalText5_justified,
                check.OptionalText5_bold, check.OptionalText5_italics, check.OptionalText5_underlined,
                check.OptionalText5);

            //GRAPHICS!!!
            gPage.DrawRectangle(outlineBold, pc(positionOffsetLeftRight + 682), pc(positionOffsetUpDown + 109),
                pc(106),
                pc(25));
            // This rule is the line under the date, which is drawn at 83 and centred at 732.
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 685), pc(positionOffsetUpDown + 101),
                pc(positionOffsetLeftRight + 780), pc(positionOffsetUpDown + 101));
            //payto
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 88), pc(positionOffsetUpDown + 136),
                pc(positionOffsetLeftRight + 656), pc(positionOffsetUpDown + 136));
            // This rule is the line under the amount in words.
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 20), pc(positionOffsetUpDown + 167),
                pc(positionOffsetLeftRight + 741), pc(positionOffsetUpDown + 167));
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 312), pc(positionOffsetUpDown + 211),
                pc(positionOffsetLeftRight + 490),
                pc(positionOffsetUpDown + 211)); //1st line
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 595), pc(positionOffsetUpDown + 211),
                pc(positionOffsetLeftRight + 780),
                pc(positionOffsetUpDown + 211)); //2nd line
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 50), pc(positionOffsetUpDown + 276),
                pc(positionOffsetLeftRight + 435),
                pc(positionOffsetUpDown + 276)); //memo line
            gPage.DrawLine(outline, pc(positionOffsetLeftRight + 500), pc(positionOffsetUpDown + 276),
                pc(positionOffsetLeftRight + 800),
                pc(positionOffsetUpDown + 276)); //signature line
            gPage.DrawString("$", new XFont("Arial", 12), XBrushes.Black,
                pc(positionOffsetLeftRight + 666),
                pc(positionOffsetUpDown + 111), left);
            gPage.DrawString("Date:", fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 648),
                pc(positionOffsetUpDown + 87), left);

            gPage.DrawString("Pay to the ", fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 78),
                pc(positionOffsetUpDown + 107), right);
            gPage.DrawString("Order Of:", fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 83),
                pc(positionOffsetUpDown + 120), right);
            gPage.DrawString("Dollars",
                fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 745),
                pc(positionOffsetUpDown + 152), left);
            gPage.DrawString("For:", fontASmall, XBrushes.Black,
                pc(positionOffsetLeftRight + 20),
                pc(positionOffsetUpDown + 259), left);
            Log.Info("Saving PDF Document");

            // The file name is fixed, so every call overwrites the previous check in the cache
            // folder.
            string filePath = HardwareService.GetCacheDirectory();
            filePath = Path.Combine(filePath, $"HelloWorld.pdf");

            // Save the document...

            using var ms = new MemoryStream();
            try
            {
                int pageCount = document.PageCount;
                // Passing false keeps ms open, because the same stream is rendered to images and
                // written to disk afterwards.
                document.Save(ms, false);
                // Rewinds so the renderer reads the PDF from its start.
                ms.Position = 0;

                List<byte[]> checkImageList = new List<byte[]>();
                // Each page renders at 300 DPI into its own stream. A page that throws is left
                // out, so the list can be shorter than the page count; this layout creates one
                // page.
                for (int i = 0; i < pageCount; i++)
                {
                    using var s1 = new MemoryStream();
                    try
                    {
                        PDFtoImage.Conversion.SavePng(s1, ms, i, false, null,
                            new PDFtoImage.RenderOptions { Dpi = 300 });
                        checkImageList.Add(s1.ToArray());
                    }
                    catch
                    {
                    }
                }

                // ToArray copies the whole buffer whatever the position, so the file gets the
                // complete PDF even after rendering has read the stream.
                File.WriteAllBytes(filePath, ms.ToArray());
                ms.Close();
                document.Close();

                Log.Info($"Saved PDF to ${filePath}");
                Log.Info("PDF complete!");
                return (filePath, checkImageList);
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws one optional row in a 775×25 box clipped to its bounds; rowOffset moves the box
        /// down 28 units per row (row 2 is 0.56 inch below pt). The style arguments are strings: a
        /// size that fails to parse falls back to 12, and "1" turns on bold, italic or underline.
        /// "L", "R" or "C" set the alignment, and any other value keeps the format's default.
        /// </summary>
        private static void optionalText(XGraphics g, int rowOffset, XPoint pt, string font, string fontSize,
            string align, string bold, string italic, string underline, string text)
        {
            if (text != "")
            {
                XRect rect = new XRect(pt.X, pt.Y + pc(28 * rowOffset), pc(775), pc(25));
                if (!float.TryParse(fontSize, out float size))
                {
                    size = 12f;
                }

                XFontStyleEx style = XFontStyleEx.Regular;
                if (bold == "1")
                {
                    style |= XFontStyleEx.Bold;
                }

                if (italic == "1")
                {
                    style |= XFontStyleEx.Italic;
                }

                if (underline == "1")
                {
                    style |= XFontStyleEx.Underline;
                }

                XStringFormat format = new XStringFormat();
                if (align == "L")
                {
                    format.Alignment = XStringAlignment.Near;
                }

                if (align == "R")
                {
                    format.Alignment = XStringAlignment.Far;
                }

                if (align == "C")
                {
                    format.Alignment = XStringAlignment.Center;
                }

                XFont xFont = new XFont(font, size, style);
                DrawStringClipped(g, text, xFont, XBrushes.Black, rect, format);
            }
        }

        /// <summary>
        /// Rewrites letters in the stored MICR line (A to B, T to A, O to C, either case) and
        /// prefixes the check number. Order matters: A becomes B before T becomes A, so the new A's
        /// are not turned into B's. The number is zero-padded to six digits between two c's, and a
        /// final c is added unless the line already ends in c or C. Example: number 1234 with
        /// "T123T O456O" gives "c001234c A123A C456C".
        /// </summary>
        private static string parseMicr(CheckInfo check)
        {
            string parsedMicr = check.MICRline.Replace('A', 'B').Replace('a', 'b').Replace('T', 'A')
                .Replace('t', 'a').Replace('O', 'C').Replace('o', 'c');
            return "c" + check.CheckNumber.ToString().PadLeft(6, '0') + "c " + parsedMicr +
                   (!parsedMicr.ToLower().EndsWith("c") ? "c" : "");
        }


        /// <summary>
        /// Renders text onto a transparent bitmap with the resolver's MICR font and places it as a
        /// 600×25-unit image (432×18 points) with its top-left corner at x, y. The bitmap is
        /// 1800×75 pixels, so six inches by a quarter inch comes out at 300 pixels per inch.
        /// </summary>
        private static void drawMicr(XGraphics gPage, string text, double x, double y)
        {
            const double IMG_WIDTH = 600;
            const double IMG_HEIGHT = 25;

            double pdfWidth = pc(IMG_WIDTH);
            double pdfHeight = pc(IMG_HEIGHT);

            // Set a high-resolution bitmap area for text rendering
            int renderWidth = 1800;
            int renderHeight = 75;
            using var bitmap = new SKBitmap(renderWidth, renderHeight, false);
            using var skCanvas = new SKCanvas(bitmap);
            skCanvas.Clear(SKColors.Transparent);

            // Create text paint and configure the MICR font
            using var paint = new SKPaint();
            paint.Color = SKColors.Black;
            paint.IsAntialias = true;

            // Load the MICR typeface from the font resolver
            var resolver = GlobalFontSettings.FontResolver;
            // If there is no resolver or it returns no MICR face, nothing is drawn on the bitmap
            // and a blank transparent image is still placed.
            var fontInfo = resolver?.ResolveTypeface("MICR", false, false);
            var fontData = fontInfo == null ? null : resolver.GetFont(fontInfo.FaceName);

            if (fontData != null)
            {
                // Start with a baseline font size, then scale proportionally to the render height.
                float skFontSize = 12f * renderHeight / 18f;
                skFontSize *= 1.0051676f;
                using var fontStream = new MemoryStream(fontData);
                using var typeface = SKTypeface.FromStream(fontStream);

                using var font = new SKFont(typeface, skFontSize, 1f, 0f);
                font.Hinting = SKFontHinting.Full;
                font.Edging = SKFontEdging.Antialias;
                font.Subpixel = true;
                var metrics = font.Metrics;
                // Skia reports Ascent as negative, so -Ascent puts the baseline one ascent below
                // the top, plus a margin of 0.12 of the size; the left inset is 0.15 of the size,
                // about 7.5 pixels here.
                var drawX = 0.15f * font.Size;
                var drawY = -metrics.Ascent + 0.12f * font.Size;

                // Draw the MICR text using the font loaded from the resolver's data
                skCanvas.DrawText(text, drawX, drawY, SKTextAlign.Left, font, paint);
            }

            // Export the high-res image to a memory stream for PDFsharp
            using var skImage = SKImage.FromBitmap(bitmap);
            using var data = skImage.Encode(SKEncodedImageFormat.Png, 100);
            using var pdfStream = new MemoryStream();
            data.SaveTo(pdfStream);
            pdfStream.Position = 0;

            // Draw the image perfectly scaled onto the PDF page
            using var xImage = XImage.FromStream(pdfStream);
            gPage.DrawImage(xImage, x, y, pdfWidth, pdfHeight);
        }

        /// <summary>
        /// Example: 1234.56 gives "One Thousand Two Hundred Thirty-four and 56/100 " followed by
        /// dashes up to 200 characters. The whole part is cast to int, so amounts beyond int range
        /// throw OverflowException.
        /// </summary>
        private static string writtenAmount(decimal number)
        {
            return (NumberToWords((int)number) + " and " + toFraction(number) + " ").PadRight(200, '-');
        }

        /// <summary>
        /// Recursive: it peels off millions, thousands and hundreds, spelling each count with this
        /// same method, then writes the last two digits from the units or tens table. "zero"
        /// appears only when the whole input is zero, and zero groups are skipped. Example: 1005
        /// gives "One Thousand Five", while 1000 gives "One Thousand " with a trailing space.
        /// </summary>
        private static string NumberToWords(int number)
        {
            if (number == 0)
            {
                return "zero";
            }

            if (number < 0)
            {
                return "minus " + NumberToWords(Math.Abs(number));
            }

            string words = "";

            if ((number / 1000000) > 0)
            {
                words += NumberToWords(number / 1000000) + " Million ";
                number %= 1000000;
            }

            if ((number / 1000) > 0)
            {
                words += NumberToWords(number / 1000) + " Thousand ";
                number %= 1000;
            }

            if ((number / 100) > 0)
            {
                words += NumberToWords(number / 100) + " Hundred ";
                number %= 100;
            }

            if (number > 0)
            {
                var unitsMap = new[]
                { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
                var tensMap = new[] { "Zero", "Ten", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

                if (number < 20)
                {
                    words += unitsMap[number];
                }
                else
                {
                    words += tensMap[number / 10];
                    if ((number % 10) > 0)
                    {
                        // Units after a tens word are lowercased and hyphenated, so 42 gives
                        // "Forty-two".
                        words += "-" + unitsMap[number % 10].ToLower();
                    }
                }
            }

            return words;
        }

        /// <summary>
        /// Gets the cents by subtracting the truncated whole part and multiplying by 100, dropping
        /// further digits: 12.345 gives "34/100", not 35, and 7 gives "0/100".
        /// </summary>
        private static string toFraction(decimal number)
        {
            number = number - (int)number;
            number = number * 100;
            return ((int)number).ToString() + "/100";
        }
    }
    
}
