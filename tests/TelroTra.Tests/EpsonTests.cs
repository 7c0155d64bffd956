/*
 * Drives the Epson receipt page through the shared server fixture and checks the raw text each
 * request leaves in the printer's spool file. It checks the order of lines within each copy, the
 * Cut and Drawer sequences around the copies, and how transaction type, copy count, gratuity and
 * special type change the text. It also checks how a logo file and a flag file change the output.
 * Tests run one at a time in the server collection, because each Print call wipes the spool folder
 * and some tests create files in the working folder and on c:\.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace TelroTra.Tests
{
    [Collection("server")]
    public class EpsonTests
    {
        private const string Path = "Epson/printreceipt.aspx";
        /// <summary>
        /// Split into two literals because a C# \x escape takes up to four hex digits, so "\x1bd"
        /// would read as one character; the other sequences here and in the logo prefix are split
        /// the same way.
        /// </summary>
        private const string Line = "\x1b" + "d\x01";
        private const string Cut = "\x1d" + "VB\0";
        private const string Drawer = "\x1b" + "p\0<x";
        private readonly ServerFixture _server;

        public EpsonTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SalePrintsEachCopyThenKicksDrawer()
        {
            string sent = _server.Print(Path, "Copies=2", "DrawerKick=True")(ServerFixture.Printer);
            // Splitting on Cut gives one piece per copy plus the text after the last cut; with two
            // copies that tail must be exactly Drawer, so the drawer kicks once, after both
            // copies.
            string[] parts = sent.Split(new[] { Cut }, StringSplitOptions.None);
            Assert.Equal(3, parts.Length);
            Assert.Equal(Drawer, parts[2]);
            for (int copy = 0; copy < 2; copy++)
            {
                string receipt = parts[copy];
                // Item lines are padded to 42 columns: 4 for "2   ", 5 for Latte, 28 spaces and 5
                // for $7.00; Muffin is one letter longer, so it gets one space fewer.
                string[] expected = {
                    "Corner Bakery" + Line, "1 Main St" + Line, "Springfield" + Line,
                    "Sales Rep: Ann" + Line, "Date: 2026-12-18" + Line, "Ticket # 1001",
                    "2   Latte" + new string(' ', 28) + "$7.00" + Line, "1   Muffin" + new string(' ', 27) + "$3.26" + Line,
                    "Sub Total:     $10.26" + Line, "Tax: (0%)      $0.00" + Line, "Total:     $10.26" + Line,
                    "Cash" + Line + "Change:      $1.00" + Line, "Credit Card" + Line + "Approval Code:    A12345" + Line,
                    "Thank you" + Line + "Come again" + Line,
                    copy == 0 ? "CUSTOMER COPY" : "MERCHANT COPY" };
                // Each piece is searched from where the previous match ended, so the pieces must
                // appear in this order but may have other text between them.
                int at = 0;
                foreach (string piece in expected)
                {
                    int found = receipt.IndexOf(piece, at, StringComparison.Ordinal);
                    Assert.True(found >= 0, "copy " + (copy + 1) + " lacks " + piece);
                    at = found + piece.Length;
                }
                // The signature line must be on the second (merchant) copy and absent from the
                // first.
                Assert.Equal(copy == 1, receipt.Contains("____________________________________" + Line + "Customer Signature"));
            }
        }

        [Fact]
        public void NoSaleOnlyKicksDrawer()
        {
            // NoSale prints no receipt: the spool holds only the Drawer sequence, with no Cut.
            Assert.Equal(Drawer, _server.Print(Path, "Action=NoSale")(ServerFixture.Printer));
        }

        [Fact]
        public void TransactionTypesAndCopies()
        {
            // An empty Copies value still prints one receipt; RemoveEmptyEntries drops the empty
            // text after the final Cut, leaving a single piece.
            string refund = _server.Print(Path, "TxnType=Refund", "Copies=")(ServerFixture.Printer);
            Assert.Contains("**************  REFUND  **************", refund);
            Assert.Single(refund.Split(new[] { Cut }, StringSplitOptions.RemoveEmptyEntries));

            // CardValue keeps the ticket number and adds a card line from CardNo and CardStatus,
            // but drops the product lines.
            string card = _server.Print(Path, "TxnType=CardValue", "CardNo=4242", "CardStatus=Active")(ServerFixture.Printer);
            Assert.Contains("Ticket # 1001", card);
            Assert.Contains("Card ending 4242: Active", card);
            Assert.DoesNotContain("Latte", card);

            // Without SpecialType=PreAuth a gratuity value is not printed, also when the first
            // payment is EBT.
            Assert.DoesNotContain("Gratuity", _server.Print(Path, "Gratuity=2.00", "PaymentDesc1=EBT")(ServerFixture.Printer));

            string preAuth = _server.Print(Path, "SpecialType=PreAuth", "Gratuity=2.00")(ServerFixture.Printer);
            // With PreAuth the gratuity follows the total after a rule, and the grand total adds
            // it: 10.26 + 2.00 = 12.26.
            Assert.Contains("Total:     $10.26" + Line + "--------" + Line + "Gratuity:      $2.00", preAuth);
            Assert.Contains("Grand Total:     $12.26" + Line, preAuth);
        }

        [Fact]
        public void LogoFileAndTestFlag()
        {
            // An 8 by 8 logo file in the working folder; it is deleted in finally so the later
            // requests print the text header again.
            using (var logo = new Bitmap(8, 8))
                logo.Save("Black.png", ImageFormat.Png);
            try
            {
                // With the logo present, output starts with this fixed prefix and the first header
                // line is left out, while the other header lines and the Refund banner still
                // print.
                string sent = _server.Print(Path)(ServerFixture.Printer);
                Assert.StartsWith("\x1b@\x1b" + "a\x01\x1b" + "3\x18\x1b*!\x08\0", sent);
                Assert.DoesNotContain("Corner Bakery", sent);
                Assert.Contains("1 Main St" + Line, sent);
                Assert.Contains("**************  REFUND  **************", _server.Print(Path, "TxnType=Refund")(ServerFixture.Printer));
            }
            finally
            {
                File.Delete("Black.png");
            }

            // With this flag file present, nothing reaches the spool; the receipt goes to
            // c:\posout0.txt instead, with CRLF line ends and the Cut sequence at the end.
            File.WriteAllText(@"c:\postest.flg", "");
            try
            {
                Assert.Equal("", _server.Print(Path)(ServerFixture.Printer));
                string text = File.ReadAllText(@"c:\posout0.txt");
                Assert.Contains("Corner Bakery\r\n1 Main St\r\n", text);
                Assert.EndsWith("CUSTOMER COPY\r\n\r\n" + Cut, text);
            }
            finally
            {
                File.Delete(@"c:\postest.flg");
                File.Delete(@"c:\posout0.txt");
            }
        }

        [Fact]
        public void SendToPrinterPassesBytesAndReportsFailure()
        {
            // All 256 byte values, so any text conversion on the way to the printer would change
            // the spool file.
            byte[] bytes = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
            File.WriteAllBytes("raw.bin", bytes);
            // The old spool file is removed first so the comparison sees only this job's bytes.
            if (File.Exists(ServerFixture.Spool("File Printer")))
                File.Delete(ServerFixture.Spool("File Printer"));
            Assert.True(RawPrinterHelper.SendFileToPrinter("File Printer", "raw.bin"));
            Assert.Equal(bytes, File.ReadAllBytes(ServerFixture.Spool("File Printer")));
            // An empty printer name makes SendStringToPrinter return false rather than throw.
            Assert.False(RawPrinterHelper.SendStringToPrinter("", "x"));
        }
    }
}
