/*
 * Defines the HTTP routes served by the Nancy host and appends an Access-Control-Allow-Origin: *
 * header to every response. /test returns a status page showing the configured "locationid" and
 * the program version. /login.js returns a script that writes that location ID into the page's
 * "locdata" field. The Epson and Star printreceipt routes turn the request URL's query into a
 * dictionary with UriHelper and pass it to the matching receipt class. Whatever string that class
 * returns becomes the response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Nancy;
using Nancy.Extensions;
using Nancy.Security;
using System.Configuration;

namespace TelroTra
{
    public class SimpleModule : NancyModule
    {
        public SimpleModule() 
        {
            StaticConfiguration.DisableErrorTraces = false;

            // enable CORS header (needed to render content with Access-Control-Allow-Origin from file://)
            After.AddItemToEndOfPipeline(ctx => ctx.Response.WithHeader("Access-Control-Allow-Origin", "*"));

            Get["/test"] = _ =>
                "<html><body><p>The print server is configured and is running properly</p><p>Configured Location ID:" + ConfigurationManager.AppSettings["locationid"] + "</p><p>Version:" + Program.getVersion() + "</p></body></html>";

            // The ID is sent padded with two spaces on each side. The script trims it, and if the
            // result is blank (setting missing or empty) it restores the field's previous value
            // and logs a console message.
            Get["/login.js"] = _ =>
                "var f = document.getElementsByName(\"locdata\")[0];" +
                "var old_value=f.value;" +
                "if (f) f.value =\"  " + ConfigurationManager.AppSettings["locationid"] + "  \";" +
                "if(!(f.value.trim())){f.value=old_value;console.log(\"Location ID in remote server not correctly set up. Reverting to local server\");}";

            Get["/Epson/printreceipt.aspx"] = _ => {
                // The query is parsed from the full request URL, so repeated keys arrive
                // comma-joined. The sender and event arguments are passed as null.
                Dictionary<String, String> queryString = UriHelper.DecodeQueryParameters(new Uri(Request.Url));
                return new clsPrintReceiptEpson().PrintReceipt(null, null, queryString); };

            Get["/Star/printreceipt.aspx"] = _ => {
                Dictionary<String, String> queryString = UriHelper.DecodeQueryParameters(new Uri(Request.Url));
                return new clsPrintReceiptStar().PrintReceipt(null, null, queryString); };

            // The bare GET and POST routes only echo which verb arrived.
            Get["/"] = _ => "Received GET request";
            Post["/"] = _ => "Received POST request";
        }
    }
        
}
