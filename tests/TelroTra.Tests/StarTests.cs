using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TelroTra.Tests
{
    // The Star receipt draws a page through the default CUPS printer and sends its lines as raw text.
    [Collection("server")]
    public class StarTests
    {
        private const string Path = "Star/printreceipt.aspx";
        private const string Star = "Star TSP100 Cutter (TSP143)";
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
            string[] lines = sent(Star).Split('\n');
            string[] expected = {
                "Corner Bakery", "1 Main St", "Springfield", "Sales Rep: Ann", "Date: 2026-12-18", "Ticket # 1001",
                "2   Latte" + new string(' ', 28) + "$7.00", "1   Muffin" + new string(' ', 27) + "$3.26",
                "Sub Total:     $10.26", "Tax: (0%)      $0.00", "Total:     $10.26",
                "Cash", "Change:      $1.00", "Credit Card", "Approval Code:    A12345",
                "Thank you", "Come again", "MERCHANT COPY" };
            int at = 0;
            foreach (string line in expected)
            {
                int found = Array.IndexOf(lines, line, at);
                Assert.True(found >= 0, "lacks the line " + line);
                at = found + 1;
            }
            Assert.Equal(Drawer, sent("Receipt Printer"));
        }

        [Fact]
        public void RefundCopiesAndNoSale()
        {
            var refund = _server.Print(Path, "TxnType=Refund");
            Assert.Contains("**************  REFUND  **************", refund(Star));
            Assert.Equal("", refund("Receipt Printer"));

            Assert.Equal(2, Regex.Matches(_server.Print(Path, "Copies=2")(Star), "MERCHANT COPY").Count);

            var noSale = _server.Print(Path, "Action=NoSale");
            Assert.Equal("", noSale(Star));
            Assert.Equal(Drawer, noSale("Receipt Printer"));
        }
    }
}
