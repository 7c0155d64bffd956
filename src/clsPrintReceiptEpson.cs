/*
 * Builds receipt output as a string of Epson ESC/POS control sequences from request parameters and
 * sends it to a Windows printer through RawPrinterHelper. With Action "PrintReceipt", PrintReceipt
 * loops once per copy. Each pass assembles a banner, header lines, the body (card status, or
 * products, taxes, totals, gratuity and payments), an optional signature line, footers, a copy
 * label and a cut command. If Black.png exists, GetLogo sends its bytes as a separate job first,
 * using RenderLogo and GetBitmapData to turn the image into 24-dot bitmap bands. A drawer kick
 * follows for NoSale, or when DrawerKick is "True".
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Configuration;

namespace TelroTra
{
    internal class clsPrintReceiptEpson
    {


        /// <summary>
        /// Replaced by the "printername" app setting whenever that setting is non-empty. The new
        /// value persists on this instance for later calls.
        /// </summary>
        protected String _printername = "Receipt Printer";
        /// <summary>
        /// Loaded by GetBitmapData relative to the working directory.
        /// </summary>
        protected String _printerlogo = "Black.png";

        /// <summary>
        /// Holds one bit per pixel in row-major order (index = y * Width + x); true means a printed
        /// dot.
        /// </summary>
        private class BitmapData
        {
            public BitArray Dots;
            public int Height, Width;
        }

        /// <summary>
        /// Named control characters. The receipt code mainly uses Escape, for ESC d n (feed n
        /// lines) and ESC a n (justify: 0 left, 1 centre, 2 right), and GroupSeparator, for the cut
        /// command.
        /// </summary>
        private  class AsciiControlChars
        {

            // null
            public const Char Nul = (Char)0x00;
            // Backspace
            public const Char Backspace = (Char)0x08;
            // Escape
            public const Char Escape = (Char)0x1B;
            // Newline
            public const Char Newline = (Char)0x0A;
            // Group Separator
            public const Char GroupSeparator = (Char)0x1d;
            // Horizontal Tab
            public const Char HorizontalTab = (Char)0x09;
            // CR
            public const Char CarriageReturn = (Char)0x0D;
            // Cancel
            public const Char Cancel = (Char)0x18;
            // LF
            public const Char LineFeed = (Char)0x0A;
            // Ctrl-D)
            public const Char EndOfTransmission = (Char)0x04;
            //SOH
            public const Char StartOfHeading = (Char)0x01;

        }

        /// <summary>
        /// Right-aligns strPrice so the line ends at column iRecLineChars. Example: width 42, "2
        /// Coffee" (10 chars) and "$3.50" (5 chars) give 27 spaces and a 42-character line. If the
        /// text is already too long the loop runs zero times, and the line is printed unpadded and
        /// wider than the limit.
        /// </summary>
        private String MakePrintString(int iRecLineChars, String strBuf, String strPrice)
        {
            String strResult;
            int ipadchars = 0;
            String strpad = "";
            ipadchars = iRecLineChars - (strBuf.Length + strPrice.Length);
            for (int i = 0; i <= (ipadchars - 1); i++)
                strpad = strpad + " ";
            strResult = strBuf + strpad + strPrice;
            return strResult;
        }

        /// <summary>
        /// Replaced by the caller's dictionary on every PrintReceipt call. Dictionary indexer reads
        /// throw KeyNotFoundException for absent keys, so most parameters read below are required.
        /// </summary>
        private Dictionary<String, String> QueryString = new Dictionary<string, string>();
 
        /// <summary>
        /// Returns a script that closes the browser window which issued the request, whatever the
        /// action or result. Unknown actions do nothing else.
        /// </summary>
        public string PrintReceipt(object sender, EventArgs e, Dictionary<String, String> queryString)
        {

            String strReceipt = "";
            String strBanner;
            String strHeaderLn1 = "", strHeaderLn2, strHeaderLn3, strHeaderLn4, strHeaderLn5;
            String CopyToSign = "";
            String FooterLn1 = "", FooterLn2 = "", FooterLn3 = "", FooterLn4 = "", FooterLn5 = "";
            short i, j, r;
            String t1, t2, t3, strTxnType, PrintSig;
            String tmp1;
            string strAction;

            String PrinterName = ConfigurationManager.AppSettings["printername"]; 
            if (!string.IsNullOrEmpty(PrinterName))
                _printername = PrinterName;


            QueryString = queryString;
            // "Action" must be present. Only "PrintReceipt" and "NoSale" do anything.
            strAction = QueryString["Action"];
            if (strAction == "PrintReceipt")
            {
                int Copies;
                // An empty "Copies" means one copy; any other value must parse as a 16-bit
                // integer. "0" runs the loop zero times, leaving only a possible drawer kick.
                if (QueryString["Copies"] == "")
                    Copies = 1;
                else
                    Copies = Int16.Parse(QueryString["Copies"]);

                for (int re = 0; re != Copies; re++)
                {


                    // Read again on every pass, and reused after the loop by the card-transaction
                    // check.
                    strTxnType = QueryString["TxnType"];
                    // The banner begins with centre alignment. Refund and Void add five star lines
                    // with the label in the middle and a three-line feed; any other type
                    // contributes only the alignment command.
                    strBanner = AsciiControlChars.Escape + "a" + (char)1;
                    if (strTxnType == "Refund")
                    {
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************  REFUND  **************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)3;
                    }

                    else if (strTxnType == "Void")
                    {
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************   VOID   **************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)1;
                        strBanner += ("**************************************");
                        strBanner += AsciiControlChars.Escape + "d" + (char)3;

                    }
                    // Print Header Section of Receipt  
                  
                    strHeaderLn1 = QueryString["HeaderLn1"];
                    
                    // Each header line is terminated by a one-line feed. HeaderLn1 to HeaderLn3
                    // must exist; HeaderLn4 and HeaderLn5 must exist as keys but are skipped when
                    // empty.
                    strHeaderLn1 += AsciiControlChars.Escape + "d" + (char)1;
                    strHeaderLn2 = QueryString["HeaderLn2"];
                    strHeaderLn2 += AsciiControlChars.Escape + "d" + (char)1;
                    strHeaderLn3 = QueryString["HeaderLn3"];
                    strHeaderLn3 += AsciiControlChars.Escape + "d" + (char)1;
                    strHeaderLn4 = "";

                    if (!string.IsNullOrEmpty(QueryString["HeaderLn4"]) && (QueryString["HeaderLn4"].Length) > 0)
                    {
                        strHeaderLn4 = QueryString["HeaderLn4"];
                        strHeaderLn4 += AsciiControlChars.Escape + "d" + (char)1;
                    }
                    strHeaderLn5 = "";
                    if (!string.IsNullOrEmpty(QueryString["HeaderLn5"]) && (QueryString["HeaderLn5"].Length) > 0)
                    {
                        strHeaderLn5 = QueryString["HeaderLn5"];
                        strHeaderLn5 += AsciiControlChars.Escape + "d" + (char)1;
                    }

                    // The body starts with a feed and left alignment, so header centring does not
                    // carry into it.
                    strReceipt = AsciiControlChars.Escape + "d" + (char)1;
                    strReceipt = strReceipt + AsciiControlChars.Escape + "a" + (char)0;
                    // InvoiceNum is optional and printed only when non-empty.
                    if (QueryString.ContainsKey("InvoiceNum") && !string.IsNullOrEmpty(QueryString["InvoiceNum"]))
                    {
                        if (!string.IsNullOrEmpty(QueryString["InvoiceNum"]) && (QueryString["InvoiceNum"].Length) > 0)
                        {
                            strReceipt = strReceipt + "Inv# " + QueryString["InvoiceNum"];
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        }
                    }
                    strReceipt = strReceipt + "Sales Rep: " + QueryString["SalesRep"];
                    strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                    strReceipt = strReceipt + "Date: " + QueryString["Date"];
                    strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                    // The ticket line has no feed of its own; either the RPIN block or the two
                    // feeds below end it.
                    strReceipt = strReceipt + "Ticket # " + QueryString["POS_TicketID"];
                    // The optional rewards PIN line is preceded by one feed and followed by two.
                    if (QueryString.ContainsKey("RPIN") && !string.IsNullOrEmpty(QueryString["RPIN"]))
                    {
                        if (!string.IsNullOrEmpty(QueryString["RPIN"]) && (QueryString["RPIN"].Length > 0))
                        {
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                            strReceipt = strReceipt + "Rewards PIN # " + QueryString["RPIN"];
                            strReceipt += AsciiControlChars.Escape + "d" + (char)2;
                        }
                    }
                    strReceipt += AsciiControlChars.Escape + "d" + (char)2;
                    strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                    
                    // Card-value transactions print only the card number and status. Product,
                    // total, payment, signature and footer sections are all skipped, so footers
                    // stay empty unless a previous copy set them.
                    if (strTxnType == "CardValue")
                    {

                        //Printing contents of a card transaction
                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        strReceipt = strReceipt + "Card ending " + QueryString["CardNo"] + ": " + QueryString["CardStatus"];
                        strReceipt += AsciiControlChars.Escape + "d" + (char)2;

                    }
                    else
                    {
                        // An empty "TotalProducts" prints no product lines; otherwise
                        // ProductQty{i}, Product{i} and ProductPrice{i} must exist for i = 1 to
                        // that count.
                        if (QueryString["TotalProducts"] == "")
                            j = 0;
                        else
                            j = short.Parse(QueryString["TotalProducts"]);

                        // Switches to right justification for the item and total lines.
                        strReceipt += AsciiControlChars.Escape + "a" + (char)2;
                        for (i = 1; i <= j; i++)
                        {// printing all the products
                            t1 = QueryString["ProductQty" + i];
                            t2 = QueryString["Product" + i.ToString()];
                            // Left-justifies the quantity in a four-character field; "2" gets
                            // three spaces, giving "2   Coffee". A quantity of four or more
                            // characters gets no padding.
                            r = (short)(4 - t1.Length);
                            t3 = "";

                            for (int k = 0; k <= (r - 1); k++)
                                t3 = t3 + " ";
                            t2 = t1 + t3 + t2;
                            // Each item line is padded to 42 characters with its price at the
                            // right edge.
                            tmp1 = MakePrintString(42, t2, "$" + QueryString["ProductPrice" + i.ToString()]);
                            strReceipt = strReceipt + tmp1;
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        }
                        // printing subtotal 

                        strReceipt = strReceipt + "--------";
                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        // Amounts are padded so the value fills a ten-character field after the
                        // label. SubTotal "12.50" gives 10 - 5 = 5 spaces, so the line reads "Sub
                        // Total:     $12.50". A missing amount gets no padding.
                        if (QueryString["SubTotal"] == null || QueryString["SubTotal"] == "")
                            r = 0;
                        else
                            r = (short)(10 - QueryString["SubTotal"].Length);
                        t3 = "";
                        
                        for (int k = 0; k <= (r - 1); k++)
                            t3 = t3 + " ";
                        strReceipt = strReceipt + "Sub Total:" + t3 + "$" + QueryString["SubTotal"];
                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;

                        // printing tax 
                        if (string.IsNullOrEmpty(QueryString["Tax"]) || QueryString["Tax"] == "")
                            r = 0;
                        else
                            r = (short)(10 - QueryString["Tax"].Length);
                        t3 = "";
                        
                        for (int k = 0; k <= (r - 1); k++)
                            t3 = t3 + " ";
                        // Tax and TaxRate must be present; the rate is shown in parentheses before
                        // the padded amount.
                        strReceipt = strReceipt + "Tax: (" + QueryString["TaxRate"] + "%)" + t3 + "$" + QueryString["Tax"];
                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;


                        // The second and third tax lines appear only when Tax2 or Tax3 exists and
                        // is non-empty. They then also need TaxRate2 or TaxRate3.
                        if (QueryString.ContainsKey("Tax2") && !string.IsNullOrEmpty(QueryString["Tax2"]))
                        {
                            if (string.IsNullOrEmpty(QueryString["Tax2"]) || QueryString["Tax2"] == "")
                                r = 0;
                            else
                                r = (short)(10 - QueryString["Tax2"].Length);
                            t3 = "";
                            for (int k = 0; k <= (r - 1); k++)
                                t3 = t3 + " ";
                            strReceipt = strReceipt + "Tax: (" + QueryString["TaxRate2"] + "%)" + t3 + "$" + QueryString["Tax2"];
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        }


                        if (QueryString.ContainsKey("Tax3") && !string.IsNullOrEmpty(QueryString["Tax3"]))
                        {
                            if (string.IsNullOrEmpty(QueryString["Tax3"]) || QueryString["Tax3"] == "")
                                r = 0;
                            else
                                r = (short)(10 - QueryString["Tax3"].Length);
                            t3 = "";
                            for (int k = 0; k <= (r - 1); k++)
                                t3 = t3 + " ";
                            strReceipt = strReceipt + "Tax: (" + QueryString["TaxRate3"] + "%)" + t3 + "$" + QueryString["Tax3"];
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        }


                        // printing Total
                        strReceipt = strReceipt + "--------";
                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        // When Total is absent or empty the padding width keeps the value left by
                        // the last tax computation. When Total is absent, the read below throws.
                        if (QueryString.ContainsKey("Total"))
                            if (!string.IsNullOrEmpty(QueryString["Total"]))
                                if (string.IsNullOrEmpty(QueryString["Total"]) || QueryString["Total"] == "")
                                    r = 0;
                                else
                                    r = (short)(10 - QueryString["Total"].Length);
                        t3 = "";
                        for (int k = 0; k <= (r - 1); k++)
                            t3 = t3 + " ";
                        strReceipt = strReceipt + "Total:" + t3 + "$" + QueryString["Total"];
                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                        if (QueryString.ContainsKey("Gratuity"))
                            if (!string.IsNullOrEmpty(QueryString["Gratuity"]))
                                if ((QueryString["Gratuity"].Length > 0))
                                    if (QueryString["Gratuity"] != "0" && QueryString.ContainsKey("SpecialType") && QueryString["SpecialType"].Replace("'", "''") == "PreAuth")
                                    { // handle gratuity if there
                                        strReceipt = strReceipt + "--------";

                                        if (QueryString["Gratuity"] == null || QueryString["Gratuity"] == "")
                                            r = 0;
                                        else
                                            r = (short)(10 - QueryString["Gratuity"].Length);
                                        t3 = "";
                                        for (int k = 0; k <= (r - 1); k++)
                                            t3 = t3 + " ";
                                        // Printing Gratuity
                                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                        strReceipt = strReceipt + "Gratuity:" + t3 + "$" + QueryString["Gratuity"];
                                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                        strReceipt = strReceipt + "--------";

                                        // Printing Grand Total 
                                        double dTotal = Convert.ToDouble(QueryString["Total"]) + Convert.ToDouble(QueryString["Gratuity"]);
                                        r = (short)(10 - (dTotal.ToString()).Length);
                                        t3 = "";
                                        for (int k = 0; k <= (r - 1); k++)
                                            t3 = t3 + " ";
                                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                        strReceipt = strReceipt + "Grand Total:" + t3 + string.Format("{0:C}", dTotal);
                                        strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                    }




                        PrintSig = "No";
                        CopyToSign = QueryString.ContainsKey("CopyToSign") ? QueryString["CopyToSign"] : "";

                        // With a zero gratuity on a PreAuth, Gratuity and Grand Total are printed
                        // with blank tab-spaced values, leaving room to write them by hand.
                        if (QueryString.ContainsKey("Gratuity") && QueryString.ContainsKey("SpecialType"))
                            if (QueryString["Gratuity"] == "0" & QueryString["SpecialType"].Replace("'", "''") == "PreAuth")
                            {
                                strReceipt = strReceipt + "--------";

                                t3 = "\t\t   ";
                                // Printing Gratuity
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                strReceipt = strReceipt + "Gratuity:" + t3;
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                strReceipt = strReceipt + "--------";

                                // Printing Grand Total 
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                strReceipt = strReceipt + "Grand Total:" + t3;
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                            }

                        strReceipt += AsciiControlChars.Escape + "d" + (char)2;
                        // PaymentCount must exist and parse as a 16-bit integer, and
                        // PaymentDesc{j} must exist for each j up to it.
                        i = short.Parse(QueryString["PaymentCount"]);
                        for (j = 1; j <= i; j++)
                        {
                            strReceipt += QueryString["PaymentDesc" + j.ToString()];
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                            // CopyToSign "1" marks the receipt for signing and skips the change,
                            // approval and balance lines. Otherwise the description's prefix
                            // selects a detail line: "Cash" adds change, "Cred" adds an approval
                            // code, and "Gift" adds a balance. The card kinds also require a
                            // signature.
                            if (CopyToSign == "1")
                                PrintSig = "Yes";
                            else
                                if (QueryString["PaymentDesc" + j.ToString()].StartsWith("Cash", StringComparison.Ordinal))
                            {
                                r = (short)(10 - QueryString["Change" + j.ToString()].Length);
                                t3 = "";
                                for (int k = 0; k <= (r - 1); k++)
                                    t3 = t3 + " ";
                                strReceipt = strReceipt + "Change:" + t3 + "$" + QueryString["Change" + j.ToString()];
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                            }
                            else
                                if (QueryString["PaymentDesc" + j.ToString()].StartsWith("Cred", StringComparison.Ordinal))
                            {
                                r = (short)(10 - QueryString["ApprovalCode" + j.ToString()].Length);
                                t3 = "";
                                for (int k = 0; k <= (r - 1); k++)
                                    t3 = t3 + " ";
                                strReceipt = strReceipt + "Approval Code:" + t3 + QueryString["ApprovalCode" + j.ToString()];
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                PrintSig = "Yes";
                            }
                            else
                                    if (QueryString["PaymentDesc" + j.ToString()].StartsWith("Gift", StringComparison.Ordinal))
                            {
                                r = (short)(10 - QueryString["Balance" + j.ToString()].Length);
                                t3 = "";
                                for (int k = 0; k <= (r - 1); k++)
                                    t3 = t3 + " ";
                                strReceipt = strReceipt + "Balance:" + t3 + QueryString["Balance" + j.ToString()];
                                strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                                PrintSig = "Yes";
                            }

                        }

                        // Returns to left alignment, feeds two lines, then centres the signature
                        // and footer.
                        strReceipt += AsciiControlChars.Escape + "a" + (char)0;
                         strReceipt += AsciiControlChars.Escape + "d" + (char)2;
                        strReceipt += AsciiControlChars.Escape + "a" + (char)1;
                        // The signature line is added only on copies after the first, or on every
                        // copy when CopyToSign is "1". A single-copy card receipt therefore has
                        // none unless CopyToSign is set.
                        if ((PrintSig == ("Yes")) && ((re > 0) || (CopyToSign == "1")))
                        {// customer signature

                            strReceipt += ("____________________________________");
                            strReceipt += AsciiControlChars.Escape + "d" + (char)1;
                            strReceipt += ("Customer Signature");
                            strReceipt += AsciiControlChars.Escape + "d" + (char)2;
                        }

                        // FooterLn1 to FooterLn4 must exist. FooterLn5 is optional and followed by
                        // a three-line feed instead of one.
                        FooterLn1 = QueryString["FooterLn1"];
                        FooterLn1 += AsciiControlChars.Escape + "d" + (char)1;
                        FooterLn2 = QueryString["FooterLn2"];
                        FooterLn2 += AsciiControlChars.Escape + "d" + (char)1;
                        FooterLn3 = QueryString["FooterLn3"];
                        FooterLn3 += AsciiControlChars.Escape + "d" + (char)1;
                        FooterLn4 = QueryString["FooterLn4"];
                        FooterLn4 += AsciiControlChars.Escape + "d" + (char)1;
                        FooterLn5 = "";
                        if (!string.IsNullOrEmpty(QueryString["FooterLn5"]) && (QueryString["FooterLn5"].Length) > 0)
                        {
                            FooterLn5 = QueryString["FooterLn5"];
                            FooterLn5 += AsciiControlChars.Escape + "d" + (char)3;
                        }
                    }

                    bool bSuccess = false;
                    // The logo goes out as its own print job ahead of the text job, once per copy.
                    // Its success flag is not checked.
                    if (File.Exists("Black.png"))
                    {
                        //Logo
                        IntPtr pUnmanagedBytes = new IntPtr(0);
                        // convert byte array to intptr
                        var result = GetLogo();
                        pUnmanagedBytes = Marshal.AllocCoTaskMem(result.Length);
                        Marshal.Copy(result, 0, pUnmanagedBytes, result.Length);
                        // send logo to printer
                        bSuccess = RawPrinterHelper.SendBytesToPrinter(_printername, pUnmanagedBytes, result.Length);
                        // release unmanaged memory
                        Marshal.FreeCoTaskMem(pUnmanagedBytes);
                        // When a logo is printed, HeaderLn1 is left out of the text header.
                        t1 = strBanner + strHeaderLn2 + strHeaderLn3 + strHeaderLn4 + strHeaderLn5;
                    }
                    else
                        t1 = strBanner + strHeaderLn1 + strHeaderLn2 + strHeaderLn3 + strHeaderLn4 + strHeaderLn5;

                    strReceipt = t1 + strReceipt;
                    strReceipt = strReceipt + FooterLn1 + FooterLn2 + FooterLn3 + FooterLn4 + FooterLn5;
                    // ADD THE CUSTOMER/MERCHANT TEXT
                    if ((re == 0) && (CopyToSign != ("1")))
                    {
                        strReceipt += ("CUSTOMER COPY");
                    }
                    else
                    {
                        strReceipt += ("MERCHANT COPY");
                    }
                                                            
                    strReceipt += AsciiControlChars.Escape + "d" + (char)3;
                                                    
                    // GS V 'B' 0 feeds and cuts the paper after the final three-line feed.
                    strReceipt += AsciiControlChars.GroupSeparator + "VB" + (char)0; //cut
                    if ((File.Exists("c:\\postest.flg")))
                    {
                        FileInfo  fn = new FileInfo("c:\\posout" + re.ToString() + ".txt");
                        StreamWriter wt = fn.CreateText();
                        strReceipt = strReceipt.Replace(AsciiControlChars.Escape + "d" + (char)1, "\r\n");
                        strReceipt = strReceipt.Replace(AsciiControlChars.Escape + "d" + (char)2, "\r\n\r\n");
                        strReceipt = strReceipt.Replace(AsciiControlChars.Escape + "d" + (char)3, "\r\n\r\n");
                        wt.Write(strReceipt);
                        wt.Close();
                    }
                    else
                        RawPrinterHelper.SendStringToPrinter(_printername, strReceipt);
                                     
                }
                // Cash drawer kick
                if (QueryString.ContainsKey("DrawerKick"))
                {
                    // The drawer kick happens once after all copies, and only for the exact value
                    // "True".
                    if (QueryString["DrawerKick"] == "True")
                    {
                        PopDrawer();

                    }
                }

            }
            else
                if (strAction == "NoSale")
            {

                PopDrawer();

            }
            return "<script language='javascript'> { window.open('', '_self', ''); window.close(); }</script>";

        }

        public void PopDrawer()
        {

            // ESC p 0 pulses drawer-kick pin 0, with '<' and 'x' as the two timing bytes; it is
            // sent to the same printer as the receipts.
            string strOut = AsciiControlChars.Escape + "p" + (char)0 + "<" + "x";
            RawPrinterHelper.SendStringToPrinter(_printername, strOut);


        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            Console.Write("<script language='javascript'> { window.open('','_self',''); window.close(); }</script>");
        }

       

        /// <summary>
        /// Loads the image and thresholds each pixel's weighted luminance (0.3 R + 0.59 G + 0.11
        /// B). Pixels darker than 127 become printed dots. For example, grey (100,100,100) gives
        /// 100 and prints, while (128,128,128) gives 128 and stays blank.
        /// </summary>
        private static BitmapData GetBitmapData(string bmpFileName)
        {
            using (var bitmap = (Bitmap)Image.FromFile(bmpFileName))
            {
                var threshold = 127;
                var index = 0;
                var dimensions = bitmap.Width * bitmap.Height;
                var dots = new BitArray(dimensions);

                for (var y = 0; y < bitmap.Height; y++)
                {
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var color = bitmap.GetPixel(x, y);
                        var luminance = (int) (color.R*0.3 + color.G*0.59 + color.B*0.11);
                        dots[index] = (luminance < threshold);
                        index++;
                    }
                }

                return new BitmapData()
                {
                    Dots = dots,
                    Height = bitmap.Height,
                    Width = bitmap.Width
                };
            }
        }




        /// <summary>
        /// The stream starts with ESC @ to initialise the printer and ESC a 1 to centre, then the
        /// bitmap bands. BinaryWriter writes each of these chars, all below 128, as a single byte.
        /// </summary>
        private byte[] GetLogo()
        {
            
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(AsciiControlChars.Escape);
                writer.Write((char)64);
                writer.Write(AsciiControlChars.Escape);
                writer.Write((char)97);
                writer.Write(Convert.ToByte(1));
                RenderLogo(writer);

                writer.Flush();
                return stream.ToArray();
            }
        }




        /// <summary>
        /// Sends the image in horizontal bands 24 dots tall. Each band is an ESC * 33 header
        /// (24-dot mode) with the width as low and high bytes, then three bytes per column. A
        /// newline advances exactly one band, because line spacing was set to 24 dots. Example:
        /// width 200 gives nL 200 and nH 0, followed by 600 data bytes.
        /// </summary>
        private void RenderLogo(BinaryWriter bw)
        {


            BitmapData bmpData = GetBitmapData(_printerlogo);
            BitArray dots = bmpData.Dots;
            // Only the first two bytes are used, so widths must fit in 16 bits. BitConverter gives
            // them in the machine's byte order, which on little-endian systems matches the nL, nH
            // order the command expects.
            byte[] width = BitConverter.GetBytes(bmpData.Width);
           
            // The printer command to set linefeed size is: ESC 3 n
            // (27 48 n). We want to set the n = 24 dots (see ESC*
            // command below).
            bw.Write(AsciiControlChars.Escape);
            bw.Write((char)51);
            bw.Write(Convert.ToByte(24));
            int offset = 0;
            byte k = 0;
            // Loop until we reach the image height
            while (offset < bmpData.Height)
            {
                // The printer command to start writing an bitmap of
                // 24 dots high is: ESC * m nL nH.

                bw.Write(AsciiControlChars.Escape);
                bw.Write((char)42);
                bw.Write(Convert.ToByte(33));
                bw.Write(width[0]);
                bw.Write(width[1]);


                // Loop through the width of the image (literally the
                // number of dots from left to right)
                for (int x = 0; x < bmpData.Width; x++)
                {
                    // Epson printer code works in the oppposite way of
                    // reading horizontal line and then the next line.
                    // For this reason, we will need to read vertical
                    // line(8 bits or dots per time). We need to
                    // repeat for three times from the top to bottom
                    // until all 24 dots are completed in horizontal
                    // width.
                    for (int n = 0; n <= 2; n++)
                    {
                        k = 0;
                        // Loop through the 8 vertical bits
                        for (int b = 0; b <= 7; b++)
                        {
                            // Calculate the position that we should
                            // process on(offset) plus n times the
                            // vertical bits (1..7) plus the current
                            // horizontal position
                            int y = (((offset / 8) + n) * 8) + b;
                            // Calculate the location of the pixel we
                            // want in the bit array. It'll be at
                            // (y)*width of the image + the horizontal
                            // index)
                            int i = (y * bmpData.Width) + x;
                            // We may have a situation (for example when
                            // printing the end of an image) at which
                            // we try to read above the number of bits
                            // in the array, so we'll ignore those
                            var v = false;
                            // Rows past the bottom of the image fall beyond the array in the last
                            // band when the height is not a multiple of 24. Those rows are sent as
                            // blank dots.
                            if (dots.Length > i)
                            {
                                v = dots[i];
                            }
                            // The topmost of the eight dots goes into the most significant bit.
                            k |= (byte)((v ? 1 : 0)  <<  (7 - b) );
                        }
                        bw.Write(k);
                    }
                }

                // In first loop we only had a chunk of 24 rows, now we
                // should advance those 24 rows we just printed
                offset = offset + 24;
                // Feed a line to print the chunk
                bw.Write(AsciiControlChars.Newline);
            }
            // Restore the line spacing to the default of 30 dots
            bw.Write(AsciiControlChars.Escape);
            // Line spacing is restored to 30 dots after the logo, so the receipt text that follows
            // is not fed at the logo's 24-dot pitch.
            bw.Write((char)51);
            bw.Write(Convert.ToByte(30));


        }

    }
}
