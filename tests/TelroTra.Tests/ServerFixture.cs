using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Nancy.Hosting.Self;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroTra.Tests
{
    // Serves SimpleModule the way Program builds its host, from this assembly's appSettings.
    public class ServerFixture : IDisposable
    {
        public readonly string Url;
        // the printer that both receipts print on: the setting printername
        public static readonly string Printer = ConfigurationManager.AppSettings["printername"];
        private readonly NancyHost _nancy;

        public ServerFixture()
        {
            // the program's assembly is loaded first, as when it runs, so that Nancy finds SimpleModule in it
            Assert.NotNull(typeof(SimpleModule).Assembly);
            Url = ConfigurationManager.AppSettings["protocol"] + "//localhost:" + ConfigurationManager.AppSettings["port"] + "/";
            _nancy = new NancyHost(new Uri[] { new Uri(Url) });
            _nancy.Start();
            // where the Star receipt reads its logo under Mono: a file of that name in the working folder
            File.Copy("Black.bmp", @"\inetpub\wwwroot\Epson\Black.bmp", true);
        }

        public void Dispose()
        {
            _nancy.Stop();
        }

        public string Get(string path)
        {
            return new WebClient().DownloadString(Url + path);
        }

        // Sends a receipt request with the sale below, the given fields replacing or adding to it,
        // and gives what each printer was sent, by printer name.
        public Func<string, string> Print(string path, params string[] fields)
        {
            if (Directory.Exists("spool"))
                Directory.Delete("spool", true);
            var query = Sale.ToDictionary(f => f.Split('=')[0], f => f.Split('=')[1]);
            foreach (var field in fields)
                query[field.Split('=')[0]] = field.Split('=')[1];
            Assert.Equal(Closing, Get(path + "?" + string.Join("&", query.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value)))));
            return printer => File.Exists(Spool(printer)) ? File.ReadAllText(Spool(printer), Encoding.GetEncoding("iso-8859-1")) : "";
        }

        public static string Spool(string printer)
        {
            return Path.Combine("spool", printer + ".prn");
        }

        public const string Closing = "<script language='javascript'> { window.open('', '_self', ''); window.close(); }</script>";

        private static readonly string[] Sale = {
            "Action=PrintReceipt", "Copies=1", "TxnType=Sale",
            "HeaderLn1=Corner Bakery", "HeaderLn2=1 Main St", "HeaderLn3=Springfield", "HeaderLn4=", "HeaderLn5=",
            "SalesRep=Ann", "Date=2026-12-18", "POS_TicketID=1001",
            "TotalProducts=2", "ProductQty1=2", "Product1=Latte", "ProductPrice1=7.00",
            "ProductQty2=1", "Product2=Muffin", "ProductPrice2=3.26",
            "SubTotal=10.26", "Tax=0.00", "TaxRate=0", "Total=10.26",
            "PaymentCount=2", "PaymentDesc1=Cash", "Change1=1.00", "PaymentDesc2=Credit Card", "ApprovalCode2=A12345",
            "FooterLn1=Thank you", "FooterLn2=Come again", "FooterLn3=", "FooterLn4=", "FooterLn5=",
            "DrawerKick=False" };
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
