/*
 * Turns a dictionary of receipt fields into receipt text and prints it, and can also open a cash
 * drawer and build raster logo bytes from a bitmap. PrintReceipt strips control characters from
 * the fields. For each requested copy it then builds one string in which ESC 'a' n sequences mark
 * line breaks, splits it on ESC a 1, and hands the pieces to a nested Receipt object that draws
 * them on a PrintDocument page and also sends them as raw text. PopDrawer and the logo helpers
 * write raw command bytes instead. GetBitmapData thresholds a bitmap into a dot array, which
 * RenderLogo and GetLogoStarIII pack into 24-dot bands.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Configuration;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace TelroTra
{
    class clsPrintReceiptStar
    {
        /// <summary>
        /// Default raw-printer target used by PopDrawer. PrintReceipt overwrites it from the
        /// printername app setting when that setting is non-empty, so a PopDrawer call made before
        /// any PrintReceipt uses this default.
        /// </summary>
        protected string _printername = "Star TSP100 Cutter (TSP143)";
        /// <summary>
        /// Relative file name read by RenderLogo through GetBitmapData, so it resolves against the
        /// process's current directory.
        /// </summary>
        protected string _printerlogo = "Black.bmp";
        /// <summary>
        /// Cleaned copy of the caller's fields, replaced on every PrintReceipt call. Keys are read
        /// through the dictionary indexer, which throws KeyNotFoundException for a missing key.
        /// </summary>
        private Dictionary<string, string> QueryString = new Dictionary<string, string>();

        /// <summary>
        /// Monochrome image produced by GetBitmapData: Dots holds Width*Height flags in row-major
        /// order, with true meaning a dark dot to print.
        /// </summary>
        private class BitmapData
        {
            public BitArray Dots;
            public int Height, Width;
        }
        /// <summary>
        /// Named control characters used to build printer command strings; Newline and LineFeed are
        /// the same character.
        /// </summary>
        private class AsciiControlChars
        {
            public const char Nul = '\0';
            public const char Backspace = '\u0008';
            public const char Escape = '\u001B';
            public const char Newline = '\u000A';
            public const char GroupSeparator = '\u001D';
            public const char HorizontalTab = '\u0009';
            public const char CarriageReturn = '\u000D';
            public const char Cancel = '\u0018';
            public const char LineFeed = '\u000A';
            public const char EndOfTransmission = '\u0004';
            public const char StartOfHeading = '\u0001';
        }
        //------------------------------------
        private string MakePrintString(int iRecLineChars, string strBuf, string strPrice)
        {
            // Right-justifies strPrice within a line of iRecLineChars characters by filling the
            // gap with spaces. Example: width 42, strBuf "2   Coffee" (10 chars) and strPrice
            // "$3.50" (5) give 27 spaces and a 42-character line. When the two parts already reach
            // or exceed the width, the loop runs zero times and they are joined with no space.
            string LineString;
            int iSpaces = 0;
            string spaces = "";

            iSpaces = iRecLineChars - (strBuf.Length + strPrice.Length);

            for (int i = 0; i <= iSpaces - 1; i++)
                spaces = spaces + " ";

            LineString = strBuf + spaces + strPrice;

            return LineString;
        }

        //------------------------------------
        private static Dictionary<string, string> WithoutControlChars(Dictionary<string, string> source)
        {
            // Returns a new dictionary in which every value loses its control characters except
            // tab, newline and carriage return. Null values stay null and a null source gives
            // null. PrintReceipt uses ESC a n sequences as line markers and splits on ESC a 1, so
            // an ESC left in a field value would be read as a marker.
            if (source == null)
                return null;
            // Passing source.Comparer keeps key lookups behaving as in the caller's dictionary,
            // for example case-insensitive if it was built that way.
            var result = new Dictionary<string, string>(source.Comparer);
            foreach (var pair in source)
            {
                if (pair.Value == null)
                {
                    result[pair.Key] = null;
                    continue;
                }
                var sb = new StringBuilder(pair.Value.Length);
                foreach (char c in pair.Value)
                    if (!char.IsControl(c) || c == '\t' || c == '\n' || c == '\r')
                        sb.Append(c);
                result[pair.Key] = sb.ToString();
            }
            return result;
        }

        //------------------------------------
        public string PrintReceipt(object sender, EventArgs e,System.Collections.Generic.Dictionary <string, string>queryString)
        {    
            // Builds and prints the receipt when Action is "PrintReceipt", or only opens the
            // drawer when it is "NoSale"; any other Action prints nothing. For each copy it
            // assembles banner, header, detail and footer text into prtBodyLine. It puts ESC a 1
            // after each row and ESC a 2 or 3 where a gap is wanted, then turns that string into
            // an array of rows for Receipt.
            string prtInitSpecialFeatures;
            string headLine1 = "";
            string footLine1 = "";
            string footLine2 = "";
            string footLine3 = "";
            string footLine4 = "";
            string footLine5 = "";
            string prtBodyLine;
            string tmpprtBodyline;
            string spaces;

            int CopyCount, Count;
            int TotalProds, PayCount;
            int I, SpaceCount;
            string QName, QSaleQty;
            string CopyToSign = "";
            string Action1;
            // Read on every call, so a changed app setting takes effect on the next receipt; an
            // empty or missing setting keeps the current _printername.
            string printerName = System.Configuration.ConfigurationManager.AppSettings["printername"];
            if (!string.IsNullOrEmpty(printerName)) _printername = printerName;
            // All later reads go through the cleaned copy, not the caller's dictionary.
            QueryString      = WithoutControlChars(queryString);
            Action1          = QueryString["Action"];

            if (Action1 == "PrintReceipt" )
            {
                // An empty Copies value means one copy. Otherwise the value is parsed as a short,
                // so non-numeric text throws FormatException, and zero or less skips the copy loop
                // and prints nothing.
                if( QueryString["Copies"]=="")
                  CopyCount        = 1;
                else
                  CopyCount        = short.Parse(QueryString["Copies"]);
                Count            = 0;
                
                // Count is the zero-based copy index. It decides the copy label and whether the
                // signature block appears, so copy 0 is treated differently from later copies.
                while( Count <  CopyCount)
                {  
                  string TxnType = QueryString["TxnType"];
                  // Every receipt body begins with ESC a 1, so after the final split the first
                  // element is an empty string, which Receipt_Print skips.
                  prtInitSpecialFeatures = AsciiControlChars.Escape + "a" + (char)(1);  
                  // Refund and Void add a five-row star banner, and the closing ESC a 3 later
                  // becomes a two-newline gap before the first header row. Any other TxnType adds
                  // no banner.
                  if (TxnType == "Refund")
                  {
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************  REFUND  **************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(3);
                  }
                  else if (TxnType == "Void")
                  {
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************   VOID   **************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(1);
                      prtInitSpecialFeatures = prtInitSpecialFeatures + "**************************************";
                      prtInitSpecialFeatures = prtInitSpecialFeatures + AsciiControlChars.Escape + "a" + (char)(3);
                  }

                  // HeaderLn1 to HeaderLn3 are read unconditionally and each ends with a row
                  // marker even when empty. HeaderLn4 and HeaderLn5 are added only when non-empty,
                  // so a missing optional header leaves no blank row.
                  headLine1               = QueryString["HeaderLn1"];
                  headLine1                       = headLine1 + AsciiControlChars.Escape + "a" + (char)(1);
                  string headLine2   = QueryString["HeaderLn2"];
                  headLine2          = headLine2 + AsciiControlChars.Escape + "a" + (char)(1);
                  string headLine3   = QueryString["HeaderLn3"];
                  headLine3          = headLine3 + AsciiControlChars.Escape + "a" + (char)(1);
                  string headLine4 = "";
                  if (!string.IsNullOrEmpty (QueryString["HeaderLn4"]) && QueryString["HeaderLn4"].Length > 0)
                  {
                      headLine4      = QueryString["HeaderLn4"];
                      headLine4      = headLine4 + AsciiControlChars.Escape + "a" + (char)(1);
                  }
                  string headLine5 = "";
                  if (!string.IsNullOrEmpty(QueryString["HeaderLn5"]) && QueryString["HeaderLn5"].Length > 0)
                  {
                      headLine5      = QueryString["HeaderLn5"];
                      headLine5      = headLine5 + AsciiControlChars.Escape + "a" + (char)(1);
                  }
                  string detailLines    = AsciiControlChars.Escape + "a" + (char)(1);

                  // The invoice row is emitted only when InvoiceNum is present and non-empty.
                  if (QueryString.ContainsKey("InvoiceNum") && !string.IsNullOrEmpty(QueryString["InvoiceNum"]))
                  {
                      if (!string.IsNullOrEmpty(QueryString["InvoiceNum"]) && QueryString["InvoiceNum"].Length > 0)
                      {
                          detailLines += "Inv# " + QueryString["InvoiceNum"];
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                      }
                  }

                  // SalesRep, Date and POS_TicketID are required keys; each becomes a labelled
                  // row.
                  detailLines         = detailLines + "Sales Rep: " + QueryString["SalesRep"];
                  detailLines         = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                  detailLines         = detailLines + "Date: " + QueryString["Date"];
                  detailLines         = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                  detailLines         = detailLines + "Ticket # " + QueryString["POS_TicketID"];
                  // With a rewards PIN, the ticket row is closed by ESC a 1 and the PIN row ends
                  // with ESC a 2, which later becomes two newlines. The ESC a 1 appended next then
                  // closes that combined row.
                  if (QueryString.ContainsKey("RPIN") && !string.IsNullOrEmpty(QueryString["RPIN"]))
                  {
                      if (!string.IsNullOrEmpty(QueryString["RPIN"]) && QueryString["RPIN"].Length > 0)
                      {
                          detailLines     = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines     = detailLines + "Rewards PIN # " + QueryString["RPIN"];
                          detailLines     = detailLines + AsciiControlChars.Escape + "a" + (char)(2);
                      }
                  }
                  detailLines         = detailLines + AsciiControlChars.Escape + "a" + (char)(1);

                  // CardValue receipts print only the card row after the details. Products,
                  // totals, payments, signature and footer text are all skipped, and the footer
                  // variables keep their initial empty strings.
                  if (TxnType == "CardValue")
                  {
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                      detailLines = detailLines + "Card ending " + QueryString["CardNo"] + ": " + QueryString["CardStatus"];
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(2);
                  }
                  else
                  {
                      // An empty TotalProducts means no product rows. Otherwise products are read
                      // from the numbered keys ProductQty1, Product1 and ProductPrice1 up to the
                      // count, and each of those keys must exist.
                      if (QueryString["TotalProducts"] == "")
                          TotalProds       = 0;
                      else
                          TotalProds       = short.Parse(QueryString["TotalProducts"]);

                      I                    = 1;

                      while (I <= TotalProds)
                      {
                          QSaleQty = QueryString["ProductQty" + I];
                          QName = QueryString["Product" + I.ToString()];
                          // Pads the quantity to four characters so product names line up:
                          // quantity "2" gets three spaces, giving "2   Coffee". A quantity of
                          // four or more characters gets no padding.
                          SpaceCount = 4 - QSaleQty.Length;
                          spaces = "";
                          for (int i = 0; i <= SpaceCount - 1; i++)
                              spaces = spaces + " ";
                          QName = QSaleQty + spaces  + QName;
                          // Each product row is laid out to 42 characters, with the price
                          // right-justified by MakePrintString when the parts fit.
                          tmpprtBodyline = MakePrintString(42, QName, "$" + QueryString["ProductPrice" + I.ToString()]);

                          detailLines = detailLines + tmpprtBodyline;
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          I = I + 1;
                      }
                      detailLines = detailLines + "--------";
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);

                      // Totals use a 10-character amount field: SubTotal "12.50" is 5 characters,
                      // so 5 spaces come before "$12.50". An empty value gives no padding, and a
                      // value longer than 10 characters gets none either, because the loop does
                      // not run for negative counts.
                      if (QueryString["SubTotal"] == null || QueryString["SubTotal"] == "")
                          SpaceCount       = 0;
                      else
                          SpaceCount       = 10 - QueryString["SubTotal"].Length;

                      spaces = "";
                      for (int i = 0; i <= SpaceCount - 1; i++)
                          spaces = spaces + " ";
                      detailLines = detailLines + "Sub Total:" + spaces + "$" + QueryString["SubTotal"];
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                      
                      // Tax and TaxRate are read without a presence check, so both keys must
                      // exist; the rate is printed in parentheses with a percent sign.
                      if (string.IsNullOrEmpty(QueryString["Tax"]) | QueryString["Tax"] == "")
                          SpaceCount       = 0;
                      else
                          SpaceCount       = 10 - QueryString["Tax"].Length;

                      spaces = "";
                      for (int i = 0; i <= SpaceCount - 1; i++)
                          spaces = spaces + " ";
                      detailLines = detailLines + "Tax: (" + QueryString["TaxRate"] + "%)" + spaces + "$" + QueryString["Tax"];
                      detailLines                     = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                
                    // Second and third tax rows appear only when Tax2 or Tax3 is present and
                    // non-empty, and they then read TaxRate2 or TaxRate3.
                    if (QueryString.ContainsKey("Tax2") && !string.IsNullOrEmpty(QueryString["Tax2"]))
                    {
                        if (string.IsNullOrEmpty(QueryString["Tax2"]) | QueryString["Tax2"] == "")
                            SpaceCount = 0;
                        else
                            SpaceCount = 10 - QueryString["Tax2"].Length;

                        spaces = "";
                        for (int i = 0; i <= SpaceCount - 1; i++)
                            spaces = spaces + " ";
                        detailLines = detailLines + "Tax: (" + QueryString["TaxRate2"] + "%)" + spaces + "$" + QueryString["Tax2"];
                        detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                    }

                    if (QueryString.ContainsKey("Tax3") && !string.IsNullOrEmpty(QueryString["Tax3"]))
                    {

                        if (string.IsNullOrEmpty(QueryString["Tax3"]) | QueryString["Tax3"] == "")
                            SpaceCount = 0;
                        else
                            SpaceCount = 10 - QueryString["Tax3"].Length;

                        spaces = "";
                        for (int i = 0; i <= SpaceCount - 1; i++)
                            spaces = spaces + " ";
                        detailLines = detailLines + "Tax: (" + QueryString["TaxRate3"] + "%)" + spaces + "$" + QueryString["Tax3"];
                        detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                    }

                    detailLines = detailLines + "--------";
                    detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);

                    // Without braces, only the padding calculation is governed by this condition.
                    // When it fails, SpaceCount keeps the value from the last tax row, and the
                    // Total row below is still built.
                    if (QueryString.ContainsKey("Total") && !string.IsNullOrEmpty(QueryString["Total"]))
                    if (string.IsNullOrEmpty(QueryString["Total"]) | QueryString["Total"] == "")
                        SpaceCount       = 0;
                      else
                        SpaceCount       = 10 - QueryString["Total"].Length;

                      spaces = "";
                      for (int i = 0; i <= SpaceCount - 1; i++)
                          spaces = spaces + " ";
                      detailLines = detailLines + "Total:" + spaces + "$" + QueryString["Total"];
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);

                      // The filled-in gratuity section needs Gratuity present, non-empty and not
                      // "0", and SpecialType equal to "PreAuth". The three brace-less ifs together
                      // guard the single block.
                      if (QueryString.ContainsKey("Gratuity"))
                      if (!string.IsNullOrEmpty(QueryString["Gratuity"]) && QueryString["Gratuity"].Length > 0)
                      if (QueryString["Gratuity"] != "0" && QueryString.ContainsKey("SpecialType") && QueryString["SpecialType"].Replace("'","''") == "PreAuth")
                      {
                          detailLines = detailLines + "--------";
                          
                          if (QueryString["Gratuity"] == null || QueryString["Gratuity"] == "")
                              SpaceCount       = 0;
                          else
                             SpaceCount       = 10 - QueryString["Gratuity"].Length;

                          spaces = "";
              
                          for (int i = 0; i <= SpaceCount - 1; i++)
                             spaces = spaces + " ";
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "Gratuity:" + spaces + "$" + QueryString["Gratuity"];
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "--------";
                          double grandTotal = Convert.ToDouble(QueryString["Total"]) + Convert.ToDouble(QueryString["Gratuity"]);
                          SpaceCount = 10 - grandTotal.ToString().Length;
                          spaces = "";
                          for (int i = 0; i <= SpaceCount - 1; i++)
                              spaces = spaces + " ";
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "Grand Total:" + spaces + "$" + String.Format("{0:0.00}", grandTotal);
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                      }
                       
                      // PrintSig becomes "Yes" when CopyToSign is "1" or when any payment
                      // description starts with Credit or Gift; it then controls the signature
                      // block.
                      string PrintSig            = "No";
                      CopyToSign                 = QueryString.ContainsKey("CopyToSign") ? QueryString["CopyToSign"] : "";

                      // With Gratuity exactly "0" on a PreAuth, empty Gratuity and Grand Total
                      // rows are printed for handwriting, each followed by two tabs and three
                      // spaces. The single & evaluates both comparisons.
                      if (QueryString.ContainsKey("Gratuity") && QueryString.ContainsKey("SpecialType"))
                      if (QueryString["Gratuity"] == "0" & QueryString["SpecialType"].Replace("'","''") == "PreAuth")
                      {
                          detailLines = detailLines + "--------";
                          spaces = "\t\t   ";
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "Gratuity:" + spaces;
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "--------";
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "Grand Total:" + spaces;
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                      }
                    
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(2);
                               


                      // PaymentCount is parsed with no empty check, so it must be numeric;
                      // payments are read from PaymentDesc1 onward.
                      PayCount = short.Parse(QueryString["PaymentCount"]);
                      I = 1;
                      while (I <= PayCount)
                      {
                          detailLines = detailLines + QueryString["PaymentDesc" + I.ToString()];
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          // When CopyToSign is "1", only each payment's description is added and
                          // the change, approval and balance rows are skipped. Otherwise the
                          // description prefix, matched case-sensitively, picks the extra row, and
                          // other prefixes add nothing.
                          if (CopyToSign == "1")
                              PrintSig = "Yes";
                          else if (QueryString["PaymentDesc" + I.ToString()].StartsWith("Cash", StringComparison.Ordinal))
                          {
                              // A Cash payment requires a ChangeN key with the same payment
                              // number.
                              SpaceCount = 10 - QueryString["Change" + I.ToString()].Length;
                              spaces = "";
                              for (int i = 0; i <= SpaceCount - 1; i++)
                                  spaces = spaces + " ";
                              detailLines = detailLines + "Change:" + spaces + "$" + QueryString["Change" + I.ToString()];
                              detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          }
                          else if (QueryString["PaymentDesc" + I.ToString()].StartsWith("Credit", StringComparison.Ordinal))
                          {
                              // The approval code is padded to the 10-character field but printed
                              // without a "$", unlike amounts.
                              SpaceCount = 10 - QueryString["ApprovalCode" + I.ToString()].Length;
                              spaces = "";
                              for (int i = 0; i <= SpaceCount - 1; i++)
                                  spaces = spaces + " ";
                              detailLines = detailLines + "Approval Code:" + spaces + QueryString["ApprovalCode" + I.ToString()];
                              detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                              PrintSig = "Yes";
                          }
                          else if (QueryString["PaymentDesc" + I.ToString()].StartsWith("Gift", StringComparison.Ordinal))
                          {
                              // Gift payments print BalanceN without a "$" and, like Credit
                              // payments, call for a signature.
                              SpaceCount = 10 - QueryString["Balance" + I.ToString()].Length;
                              spaces = "";
                              for (int i = 0; i <= SpaceCount - 1; i++)
                                  spaces = spaces + " ";
                              detailLines = detailLines + "Balance:" + spaces + QueryString["Balance" + I.ToString()];
                              detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                              PrintSig = "Yes";
                          }
                          I = I + 1;
                      }
                      detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(2);

                      // Signature rule: with CopyToSign "1" every copy gets the block. Otherwise
                      // the first copy never does, and later copies do when a Credit or Gift
                      // payment was seen. For example, two copies of a credit sale without
                      // CopyToSign give an unsigned first copy and a signature line on the second.
                      if (PrintSig == "Yes" && (Count > 0 || CopyToSign == "1"))
                      {
                          detailLines = detailLines + "____________________________________";
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(1);
                          detailLines = detailLines + "Customer Signature";
                          detailLines = detailLines + AsciiControlChars.Escape + "a" + (char)(2);
                      }
                      
                      // FooterLn1 to FooterLn4 are required and each ends a row. FooterLn5 is
                      // optional and ends with ESC a 3, adding a gap before the copy label.
                      footLine1 = QueryString["FooterLn1"];
                      footLine1 = footLine1 + AsciiControlChars.Escape + "a" + (char)(1);
                      footLine2 = QueryString["FooterLn2"];
                      footLine2 = footLine2 + AsciiControlChars.Escape + "a" + (char)(1);
                      footLine3 = QueryString["FooterLn3"];
                      footLine3 = footLine3 + AsciiControlChars.Escape + "a" + (char)(1);
                      footLine4 = QueryString["FooterLn4"];
                      footLine4 = footLine4 + AsciiControlChars.Escape + "a" + (char)(1);
                      footLine5 = "";
                      if (!string.IsNullOrEmpty(QueryString["FooterLn5"]) && QueryString["FooterLn5"].Length > 0)
                      {
                          footLine5 = QueryString["FooterLn5"];
                          footLine5 = footLine5 + AsciiControlChars.Escape + "a" + (char)(3);
                      }
                  }
                  // When HeaderLn1 starts with one specific name, that header row is left out of
                  // the printed body; the test uses the raw field rather than headLine1.
                  if (QueryString["HeaderLn1"].StartsWith("Glow Spa", StringComparison.Ordinal))
                  {
                        prtBodyLine = "" + prtInitSpecialFeatures + headLine2 + headLine3 + headLine4 + headLine5;
                  }
                  else
                        prtBodyLine = "" + prtInitSpecialFeatures + headLine1 + headLine2 + headLine3 + headLine4 + headLine5;
                               
                  prtBodyLine = prtBodyLine + detailLines + footLine1 + footLine2 + footLine3 + footLine4 + footLine5;
                         
                  // The label is CUSTOMER COPY only for the first copy when CopyToSign is "1";
                  // every other copy says MERCHANT COPY.
                  if( Count == 0 && CopyToSign == "1")
                      prtBodyLine = prtBodyLine + "CUSTOMER COPY";
                  else
                      prtBodyLine                 = prtBodyLine + "MERCHANT COPY";

                  prtBodyLine                 = prtBodyLine + AsciiControlChars.Escape + "a" + (char)(3);
                  // The label is followed by a gap marker and ESC d 1. The split below only acts
                  // on ESC a sequences, so the ESC d 1 stays as characters at the end of the last
                  // row.
                  prtBodyLine                 = prtBodyLine + AsciiControlChars.Escape + "d" + (char)1;

                  // Items holds three entries, Item 1 to Item 3, each with price and quantity
                  // equal to its number. Receipt stores them in Lines but draws only the text
                  // rows.
                  List<ReceiptItem> Items = new List<ReceiptItem>();
                  Receipt rec = new Receipt();

                  for (int i = 1; i <= 3; i++)
                  {
                      Items.Add(new ReceiptItem("Item " + i, i, i));
                  }
                  var mySeparator = new[]{
                                 AsciiControlChars.Escape + "a" + (char)(1)
                                         };

                  // ESC a 2 and ESC a 3 become two newlines inside a row, and ESC a 1 becomes the
                  // split point, so each array element is one printed row that may carry trailing
                  // newlines. Adjacent markers yield empty elements, which Receipt_Print skips.
                  prtBodyLine = prtBodyLine.Replace(AsciiControlChars.Escape + "a" + (char)(2), "\n\n");
                  prtBodyLine = prtBodyLine.Replace(AsciiControlChars.Escape + "a" + (char)(3), "\n\n");
                  string[] SplitString = prtBodyLine.Split(mySeparator, StringSplitOptions.None);

                  // A new Receipt is built for each copy, so each copy is its own print job.
                  rec.PrintReceipt(Items, 2015L, SplitString);

                  Count            = Count + 1;
                }
                // The drawer opens once, after all copies, and only when DrawerKick is exactly
                // "True"; the key must exist.
                if (QueryString["DrawerKick"] == "True")
                PopDrawer();

            }
            else if (Action1 == "NoSale")
            {
                // NoSale opens the drawer without printing and reads no other fields.
                PopDrawer();
            }

            // The script asks the browser window to close itself; it is returned for every Action,
            // including unrecognised ones.
            return "<script language='javascript'> { window.open('', '_self', ''); window.close(); }</script>";
        }

        //---------------------------------------------------------
        public void PopDrawer()
        {
            // Sends ESC p with two fixed parameter characters as raw data, bypassing the page
            // rendering used for receipts.
            string drawerCommand = AsciiControlChars.Escape + "p" + "`" + "x";
            RawPrinterHelper.SendStringToPrinter(_printername, drawerCommand);
        }

        //------------------------------------
        protected void Button1_Click(Object sender, EventArgs e)
        {
            // Writes the same window-closing script that PrintReceipt returns, but to the console
            // instead of returning it.
            Console.Write("<script language='javascript'> { window.open('','_self',''); window.close(); }</script>"); 
        }
        // Convert an image into the required format for the star io lib
        private static BitmapData GetBitmapData(String bmpFileName)
        {
            // Loads the file and converts each pixel to brightness with weights 0.3, 0.59 and
            // 0.11, marking it dark when the result is below 127. Example: gray (100,100,100)
            // gives 100 and prints as a dot, while (200,200,200) gives 200 and stays blank.
            // Reading row by row makes index equal y*Width+x, the layout RenderLogo relies on.
            using (var bitmap = (Bitmap)Image.FromFile(bmpFileName))
            {
                var threshold = 127;
                int index = 0;
                int dimensions = bitmap.Width * bitmap.Height;
                var dots = new BitArray(dimensions);

                for (var y = 0; y < bitmap.Height; y++)
                {
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var color = bitmap.GetPixel(x, y);
                        var luminance = (int)(color.R * 0.3 + color.G * 0.59 + color.B * 0.11);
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
         /// Produces ESC @, the ESC a 1 centring noted below, and then the raster logo from
         /// RenderLogo. The writer is flushed before ToArray so every written byte is included.
         /// </summary>
         private byte[] GetLogo()
                    {
              using (MemoryStream stream = new MemoryStream())
              {
                  using (BinaryWriter writer = new BinaryWriter(stream))
                  {
                      // Init
                      writer.Write(AsciiControlChars.Escape);
                      // Write(char) encodes the character with the writer's UTF-8 encoding, one
                      // byte for these ASCII characters, whereas the Convert.ToByte values are
                      // written as single raw bytes.
                      writer.Write('@');


                      // Align center
                      writer.Write(AsciiControlChars.Escape); // ESC 
                      writer.Write('a');
                      writer.Write(Convert.ToByte(1));


                      RenderLogo(writer);

                      writer.Flush();
                      return stream.ToArray();
                  }
              }
         }
        private void RenderLogo(BinaryWriter bw)
        {
            // Packs the dot array into bands 24 dots tall. Each band is ESC * 33, the width as two
            // bytes, three bytes per column and a newline. On little-endian machines GetBytes puts
            // the low byte first, so width[0] and width[1] are the low and high bytes, and widths
            // above 65535 cannot be expressed.
            var data = GetBitmapData(_printerlogo);
            var dots = data.Dots;



            // width
            var width = System.BitConverter.GetBytes(data.Width);
            
            bw.Write(AsciiControlChars.Escape); // ESC 
            bw.Write('3');     
            // The line feed value is set to 24, the band height, while bands print, and it is
            // restored to 30 at the end.
            bw.Write(Convert.ToByte(24));

            var offset = 0;
            while (offset < data.Height)
            {
                bw.Write(AsciiControlChars.Escape); // ESC *
                bw.Write('*');      // bit-image mode
                bw.Write(Convert.ToByte(33)); // Density optimum by star printers - 33

                bw.Write(width[0]); // width low bits n1
                bw.Write(width[1]); // width high bits n2

                for (var x = 0; x < data.Width; x++)
                {
                    for (var k = 0; k < 3; k++)
                    {

                        byte slice = 0;
                        for (var b = 0; b < 8; b++)
                        {
                            // Because offset is a multiple of 24, y equals offset + 8k + b: with
                            // offset 24, k 1 and b 3, the pixel row is 35. Bit b goes to position
                            // 7-b, so the top pixel of each 8-dot group is the most significant
                            // bit.
                            var y = (((offset / 8) + k) * 8) + b;
                            // Calculate the location of the pixel we want in the bit array.
                            // It'll be at (y * width) + x.
                            var i = (y * data.Width) + x;

                            // If the image is shorter than 24 dots, pad with zero.
                            var v = false;
                            if (i < dots.Length)
                            {
                                v = dots[i];
                            }
                            var conv = Convert.ToByte((v ? 1 : 0) << 7-b);
                            slice |=  conv;
                        }

                        bw.Write(slice);
                    }
                }
                offset += 24;
                bw.Write(AsciiControlChars.Newline);
            }

            bw.Write(AsciiControlChars.Escape); // ESC 
            bw.Write('3');
            bw.Write(Convert.ToByte(30));      // Revert to typical line feed density.
        }

        static string GetLogoStarIII()
        {
            // Uses the same banding as RenderLogo but reads a fixed absolute path, starts with ESC
            // @, and begins each band with ESC L and no density byte. It returns null when the
            // file does not exist, so callers must check for null. header stays empty, so the
            // result is the logo text alone.
            string header = "";
            
            if (!File.Exists(@"\inetpub\wwwroot\Epson\Black.bmp"))
                { return null; }
            else
            {
                var data = GetBitmapData(@"\inetpub\wwwroot\Epson\Black.bmp");
                var dots = data.Dots;

                var width = System.BitConverter.GetBytes(data.Width);

                var offset = 0;

                MemoryStream stream = new MemoryStream();
                BinaryWriter bw = new BinaryWriter(stream);

                bw.Write(AsciiControlChars.Escape); // ESC 
                bw.Write('@');

                bw.Write(AsciiControlChars.Escape); // ESC 
                bw.Write('3');
                bw.Write(Convert.ToByte(24));


                while (offset < data.Height)
                {
                    bw.Write(AsciiControlChars.Escape); // ESC *
                    bw.Write('L');      // bit-image mode

                    bw.Write(width[0]); // width low bits n1
                    bw.Write(width[1]); // width high bits n2

                    for (var x = 0; x < data.Width; x++)
                    {
                        for (var k = 0; k < 3; k++)
                        {

                            byte slice = 0;
                            for (var b = 0; b < 8; b++)
                            {
                                var y = (((offset / 8) + k) * 8) + b;
                                // Calculate the location of the pixel we want in the bit array.
                                // It'll be at (y * width) + x.
                                var i = (y * data.Width) + x;

                                // If the image is shorter than 24 dots, pad with zero.
                                var v = false;
                                if (i < dots.Length)
                                {
                                    v = dots[i];
                                }
                                var conv = Convert.ToByte((v ? 1 : 0) << 7 - b);
                                slice |= conv;
                            }

                            bw.Write(slice);
                        }
                    }
                    offset += 24;
                    bw.Write(AsciiControlChars.Newline);
                }
                bw.Write(AsciiControlChars.Escape); // ESC 
                bw.Write('3');
                bw.Write(Convert.ToByte(30));      // Revert to typical line feed density.


                bw.Flush();
                byte[] bytes = stream.ToArray();
                // Encoding.Default depends on the runtime and system, so how byte values above 127
                // become characters varies with it.
                string logo2 = Encoding.Default.GetString(bytes);
                return header + logo2; 
            }
        }

            /// <summary>
            /// Plain holder for an item's name, price and quantity; the constructor copies its
            /// three arguments into the matching properties.
            /// </summary>
            public class ReceiptItem
            {
                public string Item { get; set; }
                public decimal Price { get; set; }
                public int Quantity { get; set; }

                public ReceiptItem(string _Item, decimal _Price, int _Quantity)
                {
                    Item = _Item;
                    Price = _Price;
                    Quantity = _Quantity;
                }
            }

            /// <summary>
            /// Draws an array of text rows on a PrintDocument page and also sends them as raw text.
            /// PrintReceipt stores its inputs in fields and starts the job, and Receipt_Print then
            /// draws using the x and y cursor fields, which the Add methods advance.
            /// </summary>
            public class Receipt
            {
                // Keep a reference to our fonts, we don't want to keep recreating these.

                private Font printFont = new Font("Microsoft Sans Serif", 10, FontStyle.Regular, GraphicsUnit.Point);
                private Font titleFont = new Font("Microsoft Sans Serif", 14, FontStyle.Bold, GraphicsUnit.Point);
                private Font totalFont = new Font("Microsoft Sans Serif", 14, FontStyle.Bold, GraphicsUnit.Point);
                private Font printFontLarge = new Font("Microsoft Sans Serif", 20, FontStyle.Regular, GraphicsUnit.Point);
                private Font barcodeFont = new Font("Courier New", 14);

                /// <summary>
                /// PrintReceipt attaches Receipt_Print to this document's PrintPage event on each
                /// call, so each extra call on the same instance adds one more handler run per
                /// page.
                /// </summary>
                private PrintDocument Document = new PrintDocument();
                // Start positions

                private int x;
                /// <summary>
                /// Vertical cursor in points. AddText, AddTextRight, AddBlankLine, AddLine and the
                /// image methods move it down, while AddTextNoLineFeed leaves it unchanged.
                /// </summary>
                private int y;
                /// <summary>
                /// Height of the last font drawn, in points. AddBlankLine multiplies it, so a blank
                /// row is as tall as the previous text row.
                /// </summary>
                private int lineOffset;

                private List<ReceiptItem> Lines;
                private long ReceiptID;
                private string mPrinterName;
                /// <summary>
                /// Holds the exception from the last failed Document.Print, recorded before it is
                /// rethrown.
                /// </summary>
                private Exception mLastException;

                private bool disposedValue = false;

                /// <summary>
                /// Text rows to draw, set by PrintReceipt or setSString before printing.
                /// </summary>
                private string[] sString;

                public void setSString(string[] _sString)
                {
                    this.sString = _sString;
                }


                public void PrintReceipt(List<ReceiptItem> _Lines, long _ReceiptID, string[] _sString)
                {
                    // Resolves the printer name the same way as the outer class, attaches
                    // Receipt_Print, stores the inputs and calls Document.Print, which raises
                    // PrintPage to draw. Any exception is recorded in mLastException and rethrown
                    // unchanged to the caller.
                    mPrinterName = "Star TSP100 Cutter (TSP143)";
                    string printerName = System.Configuration.ConfigurationManager.AppSettings["printername"];
                    if (!string.IsNullOrEmpty(printerName)) mPrinterName = printerName;
                    Document.PrinterSettings.PrinterName = mPrinterName;

                    Document.PrintPage += Receipt_Print;
                    try
                    {
                        ReceiptID = _ReceiptID;
                        Lines = _Lines;
                        sString = _sString;

                        Document.Print();
                    }
                    catch (Exception ex)
                    {
                        mLastException = ex;
                        throw;
                    }
                }

                // Build the physical receipt that is output to the tray
                private void Receipt_Print(System.Object sender, System.Drawing.Printing.PrintPageEventArgs Page)
                {
                    // The cursor restarts at 10,4 on each page, and PageUnit is set to points so
                    // all offsets below are in 1/72 inch. lineOffset starts at the body font
                    // height minus 2.
                    x = 10;
                    y = 4;

                    Page.Graphics.PageUnit = GraphicsUnit.Point;

                    // The height of our font changes, so we want to capture that
                    lineOffset = (int)printFont.GetHeight(Page.Graphics) - 2;
                    // The logo is loaded from a fixed absolute path on every page. A missing file
                    // makes Image.FromFile throw, and that propagates out of Document.Print into
                    // PrintReceipt's catch.
                    Image image1 = Image.FromFile(@"\inetpub\wwwroot\Epson\Black.bmp");

                    // Three quarters of the pixel size in points matches the image's size at 96
                    // pixels per inch, since a point is 1/72 inch. A 400 by 200 pixel bitmap is
                    // drawn 300 by 150 points, and y moves down 150.
                    AddImageWithSize(ref image1, ref Page,(3*image1.Width/4),(3*image1.Height/4));
                    image1.Dispose();
                    AddBlankLine(1);

                    // Rows starting with |2 or |3 are preceded by two or three blank rows. Replace
                    // removes every occurrence of the marker in the row, not just the leading one.
                    foreach (String Line in sString)
                    {
                        string trimString = Line;
                        if (!string.IsNullOrEmpty(trimString))
                        {
                        if ((!string.IsNullOrEmpty(trimString)) && (trimString.StartsWith("|2", StringComparison.Ordinal)))
                        {
                            AddBlankLine(2);
                            trimString = trimString.Replace("|2", "");
                        }

                        if ((!string.IsNullOrEmpty(trimString)) && trimString.StartsWith("|3", StringComparison.Ordinal))
                        {
                            AddBlankLine(3);
                            trimString = trimString.Replace("|3", "");
                        }

                        // A row whose last "$" is beyond index 2 is split into a left part and a
                        // right-aligned amount. Example: "Sub Total:     $12.50" has its "$" at
                        // 15, so the left part is the first 14 characters, dropping the character
                        // just before "$", and "$12.50" is drawn ending at x+160. Rows without a
                        // "$", or with it at index 0 to 2, are drawn left-aligned whole.
                        if ((!string.IsNullOrEmpty(trimString)) && (trimString.LastIndexOf("$") > 2))
                        {
                            string tmpString = trimString.Substring(0, trimString.LastIndexOf("$")-1);

                            AddTextNoLineFeed(tmpString, ref printFont, ref Page);
                            tmpString = trimString.Substring(trimString.LastIndexOf("$"));
                            AddTextRight(tmpString, ref printFont, ref Page);
                        }

                        else
                        AddText(trimString, ref printFont, ref Page);
                        }
                    }

                    // ' We might want to have the receipt size changed depending on how long it is
                    if (Page.PageSettings.PaperSize.Height < y)
                        Page.PageSettings.PaperSize.Height = y + 40;
                    // After drawing, the rows are joined with newlines and also sent as raw text
                    // to the same printer. The printer therefore gets two jobs: the rendered page
                    // and this raw string with its embedded control bytes.
                    string  buf = String.Join("\n", sString);
                    RawPrinterHelper.SendStringToPrinter(mPrinterName, buf);
                    // Each job is a single page.
                    Page.HasMorePages = false;
                }

                /// <summary>
                /// Draws at the cursor, then moves y down by the font's height in points, truncated
                /// to an integer.
                /// </summary>
                private void AddText(string _Text, ref Font _Font, ref PrintPageEventArgs _Page)
                {
                    _Page.Graphics.DrawString(_Text, _Font, Brushes.Black, x, y);
                    lineOffset = (int)_Font.GetHeight(_Page.Graphics);
                    y = y + lineOffset;
                }

                private void AddBlankLine(int _Lines)
                {
                        IntPtr unmanagedPointer = new IntPtr(0);
                        // Uses the height recorded by the last text call, so blank rows before any
                        // text use the initial value set in Receipt_Print.
                        y = y + (lineOffset * _Lines);
                        unmanagedPointer = Marshal.AllocCoTaskMem(_Lines); 
                        Marshal.FreeCoTaskMem(unmanagedPointer);
        
                }
            private void AddDivider(ref Font _Font, ref PrintPageEventArgs _Page)
            {

                // The divider is a fixed run of underscores drawn in the given font, advancing y
                // by one font height.
                _Page.Graphics.DrawString("___________________________________", _Font, Brushes.Black, x, y);
                lineOffset = (int)_Font.GetHeight(_Page.Graphics);
                y = y + lineOffset;
            }

            private void AddImage(ref Image _Image, ref PrintPageEventArgs _Page)
            {
                // Draws at the image's own size and advances y by its Height in pixels, taken as
                // page units.
                _Page.Graphics.DrawImage(_Image, x, y);
                y = y + _Image.Height;
            }

            private void AddImageWithSize(ref Image _Image, ref PrintPageEventArgs _Page, int _Width, int _Height)
            {
                // Draws scaled to the given size and advances y by exactly that height.
                _Page.Graphics.DrawImage(_Image, x, y, _Width, _Height);
                y = y + _Height;
            }

            private void AddLine(ref PrintPageEventArgs _Page)
            {

                // Draws a 220-point rule 4 points above the cursor, then moves down a fixed 10
                // points whatever font is in use.
                _Page.Graphics.DrawLine(Pens.Black, x, y - 4, x + 220, y - 4);
                y = y + 10;
            }

            private void AddTextRight(string _Text, ref Font _Font, ref PrintPageEventArgs _Page)
            {

                // Right-aligns the text so its measured width ends at x+160, which is 170 points
                // from the left when x is 10.
                SizeF textL = _Page.Graphics.MeasureString(_Text, _Font);
                _Page.Graphics.DrawString(_Text, _Font, Brushes.Black, x + 160 - textL.Width, y);
                lineOffset = (int)_Font.GetHeight(_Page.Graphics);
                y = y + lineOffset;
            }

            private void AddTextNoLineFeed(string _Text, ref Font _Font, ref PrintPageEventArgs _Page)
            {
                // Draws without moving y, so the following AddTextRight lands on the same row;
                // lineOffset is still updated.
                _Page.Graphics.DrawString(_Text, _Font, Brushes.Black, x, y);
                lineOffset = (int)_Font.GetHeight(_Page.Graphics);
            }
        }
    }
}
