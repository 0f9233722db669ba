/*
 * Holds one check's printable data as settable properties, with no behaviour beyond two read-only
 * formatters. Nearly every value is stored as a string that defaults to empty, including layout
 * positions and style choices, so nothing here parses or validates numbers. The typed values
 * (check number, date and amount) start at their type's MinValue, and DateFormatted treats that
 * value as not set. The last four members are public fields rather than properties and start at
 * false or zero.
 */
using System;

namespace TalnoRex;

public class CheckInfo
{
    /// <summary>
    /// Puts a dollar sign before the amount formatted with N2, which rounds to two decimals and
    /// adds the current culture's group separators; 1234.5 gives $1,234.50 under an English
    /// culture. Unlike DateFormatted, it makes no check for the decimal.MinValue default, so an
    /// unset amount is formatted as that value.
    /// </summary>
    public string AmountFormatted => $"${PaymentAmount:N2}";

    public string CheckFormatID { get; set; } = "";

    public string CheckFormatDescription { get; set; } = "";

    public string CompanyName { get; set; } = "";

    public string Street { get; set; } = "";

    public string Suite { get; set; } = "";

    public string CityStateZipCode { get; set; } = "";

    public string PhoneNumber { get; set; } = "";

    public string PrintNameAddressOnCheck { get; set; } = "";

    public string DefaultBankAccountNumber { get; set; } = "";

    public string CheckTopLeftString { get; set; } = "";

    public string CheckTopRightString { get; set; } = "";

    public string VoidAfterLine1 { get; set; } = "";

    public string VoidAfterLine2 { get; set; } = "";

    public string SignatureLineWording { get; set; } = "";

    public string AuxTitle1 { get; set; } = "";

    public string AuxTitle2 { get; set; } = "";

    public string DateLastModified { get; set; } = "";

    /// <summary>
    /// Each _top and _left pair gives a block's position as text, and this class fixes neither its
    /// unit nor its parsing.
    /// </summary>
    public string AuxTitle1_top { get; set; } = "";

    public string AuxTitle1_left { get; set; } = "";

    public string AuxTitle2_top { get; set; } = "";

    public string AuxTitle2_left { get; set; } = "";

    public string VoidAfterLine1_top { get; set; } = "";

    public string VoidAfterLine1_left { get; set; } = "";

    public string VoidAfterLine2_top { get; set; } = "";

    public string VoidAfterLine2_left { get; set; } = "";

    /// <summary>
    /// Five optional text blocks share one nine-property shape: the text, three style flags, top,
    /// left, font, font size and justification, all stored as strings.
    /// </summary>
    public string OptionalText1 { get; set; } = "";

    public string OptionalText1_bold { get; set; } = "";

    public string OptionalText1_italics { get; set; } = "";

    public string OptionalText1_underlined { get; set; } = "";

    public string OptionalText1_top { get; set; } = "";

    public string OptionalText1_left { get; set; } = "";

    public string OptionalText1_font { get; set; } = "";

    public string OptionalText1_fontSize { get; set; } = "";

    public string OptionalText1_justified { get; set; } = "";

    public string OptionalText2 { get; set; } = "";

    public string OptionalText2_bold { get; set; } = "";

    public string OptionalText2_italics { get; set; } = "";

    public string OptionalText2_underlined { get; set; } = "";

    public string OptionalText2_top { get; set; } = "";

    public string OptionalText2_left { get; set; } = "";

    public string OptionalText2_font { get; set; } = "";

    public string OptionalText2_fontSize { get; set; } = "";

    public string OptionalText2_justified { get; set; } = "";

    public string OptionalText3 { get; set; } = "";

    public string OptionalText3_bold { get; set; } = "";

    public string OptionalText3_italics { get; set; } = "";

    public string OptionalText3_underlined { get; set; } = "";

    public string OptionalText3_top { get; set; } = "";

    public string OptionalText3_left { get; set; } = "";

    public string OptionalText3_font { get; set; } = "";

    public string OptionalText3_fontSize { get; set; } = "";

    public string OptionalText3_justified { get; set; } = "";

    public string OptionalText4 { get; set; } = "";

    public string OptionalText4_bold { get; set; } = "";

    public string OptionalText4_italics { get; set; } = "";

    public string OptionalText4_underlined { get; set; } = "";

    public string OptionalText4_top { get; set; } = "";

    public string OptionalText4_left { get; set; } = "";

    public string OptionalText4_font { get; set; } = "";

    public string OptionalText4_fontSize { get; set; } = "";

    public string OptionalText4_justified { get; set; } = "";

    public string OptionalText5 { get; set; } = "";

    public string OptionalText5_bold { get; set; } = "";

    public string OptionalText5_italics { get; set; } = "";

    public string OptionalText5_underlined { get; set; } = "";

    public string OptionalText5_top { get; set; } = "";

    public string OptionalText5_left { get; set; } = "";

    public string OptionalText5_font { get; set; } = "";

    public string OptionalText5_fontSize { get; set; } = "";

    public string OptionalText5_justified { get; set; } = "";


    /// <summary>
    /// Starts at int.MinValue rather than zero, so a caller can still set zero as a distinct value.
    /// </summary>
    public int CheckNumber { get; set; } = int.MinValue;

    public DateTime CheckDate { get; set; } = DateTime.MinValue;

    public string DateFormatted
    {
        get
        {
            // An unset date gives an empty string rather than the first day of year one.
            if (CheckDate != DateTime.MinValue)
            {
                // The result is a two-digit day, a two-digit month and a four-digit year; each
                // slash becomes the current culture's date separator, because / in a custom format
                // string is that placeholder.
                return CheckDate.ToString("dd/MM/yyyy");
            }
            return string.Empty;
        }
    }

    public string Payee { get; set; } = "";

    public decimal PaymentAmount { get; set; } = decimal.MinValue;

    public string CheckMemo { get; set; } = "";

    public string Voucher { get; set; } = "";

    public string BankAccountNumber { get; set; } = "";

    public string BankName { get; set; } = "";

    public string ABAnumber { get; set; } = "";

    public string RoutingCode { get; set; } = "";

    public string tbl_BankAccounts_Street { get; set; } = "";

    public string tbl_BankAccounts_Suite { get; set; } = "";

    public string City { get; set; } = "";

    public string StateProvince { get; set; } = "";

    public string ZipCode { get; set; } = "";

    public string MICRline { get; set; } = "";

    public string CauseNo { get; set; } = "";

    public string TaxWarrantNo { get; set; } = "";

    /// <summary>
    /// These are plain fields with no initialisers, so they start at false and zero.
    /// </summary>
    public bool CheckPrinted;

    public int MICRoffsetUpDown;

    public int MICRoffsetLeftRight;

    public bool PrintMICRline;

    
}
