/*
 * Drives the Star receipt page through the shared fixture and reads back what the configured
 * printer was sent, split into lines on \n. It checks the order of lines and that Drawer comes
 * last only when DrawerKick is set. It also checks the Refund banner, the copy count and NoSale.
 * Short header and payment values are checked too, as is a gratuity without a special type.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TelroTra.Tests
{
    // The Star receipt draws a page on the CUPS printer named by printername and sends its lines there as raw text.
    [Collection("server")]
    public class StarTests
    {
        private const string Path = "Star/printreceipt.aspx";
        /// <summary>
        /// This drawer sequence differs from the Epson one, so each test class matches its own.
        /// </summary>
        private const string Drawer = "\x1b" + "p`x";
        private readonly ServerFixture _server;

        public StarTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SalePrintsLinesThenKicksDrawer()
        {
            var sent = _server.Print(Path, "DrawerKick=True");
            string[] lines = sent(ServerFixture.Printer).Split('\n');
            string[] expected = {
                "Corner Bakery", "1 Main St", "Springfield", "Sales Rep: Ann", "Date: 2026-12-18", "Ticket # 1001",
                "2   Latte" + new string(' ', 28) + "$7.00", "1   Muffin" + new string(' ', 27) + "$3.26",
                "Sub Total:     $10.26", "Tax: (0%)      $0.00", "Total:     $10.26",
                "Cash", "Change:      $1.00", "Credit Card", "Approval Code:    A12345",
                "Thank you", "Come again", "MERCHANT COPY" };
            int at = 0;
            foreach (string line in expected)
            {
                // Lines are matched whole here: each expected line is searched from one past the
                // previous match, so order counts but other lines may come between.
                int found = Array.IndexOf(lines, line, at);
                Assert.True(found >= 0, "lacks the line " + line);
                at = found + 1;
            }
            // The receipt ends with MERCHANT COPY, a blank line, the sequence the Epson tests call
            // Line, and then Drawer.
            Assert.EndsWith("MERCHANT COPY\n\n\x1b" + "d\x01" + Drawer, sent(ServerFixture.Printer));
        }

        [Fact]
        public void RefundCopiesAndNoSale()
        {
            string refund = _server.Print(Path, "TxnType=Refund")(ServerFixture.Printer);
            Assert.Contains("**************  REFUND  **************", refund);
            // The sale data sets DrawerKick=False, so no Drawer sequence may appear.
            Assert.DoesNotContain(Drawer, refund);
            // a store whose logo stands for its first header line
            Assert.Contains("**************  REFUND  **************", _server.Print(Path, "TxnType=Refund", "HeaderLn1=Glow Spa")(ServerFixture.Printer));

            // Both copies are labelled MERCHANT COPY, unlike the Epson receipt, whose first copy
            // is the customer's.
            Assert.Equal(2, Regex.Matches(_server.Print(Path, "Copies=2")(ServerFixture.Printer), "MERCHANT COPY").Count);

            Assert.Equal(Drawer, _server.Print(Path, "Action=NoSale")(ServerFixture.Printer));
        }

        [Fact]
        public void ShortFieldsAndGratuityWithoutSpecialType()
        {
            // Short values still print on their own lines, and the gratuity is left out without a
            // special type.
            string sent = _server.Print(Path, "HeaderLn1=Cafe", "PaymentDesc1=EBT", "Gratuity=2.00")(ServerFixture.Printer);
            Assert.Contains("Cafe\n", sent);
            Assert.Contains("\nEBT\n", sent);
            Assert.DoesNotContain("Gratuity", sent);
        }
    }
}
