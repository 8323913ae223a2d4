/*
 * Holds the console tool's handler and some standalone helpers. DoCompileHandlebarTemplate reads
 * the data, template and output paths from the parsed arguments and parses the data file as JSON.
 * It then registers a format_date helper, renders the template against the JSON object and writes
 * the result to the output file. The remaining methods do not depend on the parsed arguments.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HandlebarsDotNet;

namespace SOLTENOR.ZENRIFEN.Console
{

    public static class Functions
    {
        /// <summary>
        /// Extension method that turns null into an empty string and returns any other value
        /// unchanged.
        /// </summary>
        public static string FormatNull(this string value)
        {
            if (String.IsNullOrEmpty(value))
                return "";
            else
                return value;
        }

        public static void DoCompileHandlebarTemplate(Arguments args)
        {

            String dataFile = String.Empty;
            String templateFile = String.Empty;
            String outputFile = String.Empty;

            // Each lookup returns early after printing a prompt, so nothing is read or written
            // unless all three paths are given.
            if (!CommandLineHelper.GetParameter(args, @"data", ref dataFile)) return;
            if (!CommandLineHelper.GetParameter(args, @"template", ref templateFile)) return;
            if (!CommandLineHelper.GetParameter(args, @"output", ref outputFile)) return;

            var properties = JObject.Parse(File.ReadAllText(dataFile));
            var templateFileContents = File.ReadAllText(templateFile);

            // The helper is registered on the shared Handlebars environment before Compile, so the
            // template can use it, and it stays registered for any later compile in the process.
            Handlebars.RegisterHelper("format_date", (writer, context, parameters) =>
            {
                if (parameters == null || parameters.Length == 0)
                {
                    writer.WriteSafeString("");
                    return;
                }

                if (parameters.Length == 1)
                {
                    // The argument must be a JSON value that Json.NET has already read as a date,
                    // such as an ISO 8601 string; any other value makes the cast throw.
                    DateTime date = (DateTime)(((JValue)parameters[0]).Value);
                    writer.WriteSafeString(date.ToShortDateString());
                    return;
                }
                else
                {
                    DateTime date = (DateTime)(((JValue)parameters[0]).Value);
                    // The second argument is a .NET date format string, for example "yyyy-MM-dd".
                    String format = (String)parameters[1];
                    writer.WriteSafeString(date.ToString(format));
                    return;
                }
            });



            var handlebarsTemplate = Handlebars.Compile(templateFileContents);
            var fileResult = handlebarsTemplate(properties);
            File.WriteAllText(outputFile, fileResult);
            System.Console.WriteLine("Done");
        }

        public static bool RemoteCertValidate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when the TLS policy check found no errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void CopyStream(Stream input, Stream output, int bufferSize)
        {
            CopyStream(input, output, bufferSize, null);
        }

        public static void CopyStream(Stream input, Stream output, int bufferSize, Func<bool> canContinue)
        {
            byte[] buffer = new byte[bufferSize];
            int read;

            // canContinue is checked before each read, so returning false stops the copy between
            // chunks; a null callback copies until Read returns 0 at the end of the stream.
            while ((canContinue == null || canContinue()) && ((read = input.Read(buffer, 0, buffer.Length)) > 0))
            {
                output.Write(buffer, 0, read);
            }
        }

    }
}
