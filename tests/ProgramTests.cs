/*
 * Tests the console program's entry point and helpers with xUnit. Each test gets a fresh temporary
 * folder, created by the field initializer and deleted in Dispose, and writes its input files
 * there. Capture redirects System.Console.Out into a string and puts the old writer back
 * afterwards. Run builds on Capture to invoke Main by reflection. The remaining tests call
 * Arguments, CommandLineHelper, ServiceUtils and Functions directly.
 */
using System;
using System.IO;
using System.Net.Security;
using Xunit;

namespace SOLTENOR.ZENRIFEN.Console.Tests
{
    // One class, so the tests that swap System.Console's output never run side by side.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own folder and
        /// no test sees another's files.
        /// </summary>
        readonly String folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete removes any files a test wrote, along with the folder itself.
            Directory.Delete(folder, true);
        }

        String PathOf(String name)
        {
            return Path.Combine(folder, name);
        }

        static (T Result, String Output) Capture<T>(Func<T> call)
        {
            var previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                // call() runs before output.ToString() is read, so the text includes everything
                // the call wrote. The finally block restores the console even when call throws.
                return (call(), output.ToString());
            }
            finally
            {
                System.Console.SetOut(previous);
            }
        }

        // Runs Program.Main, so the function map in Program.cs is what is used.
        static (int Code, String Output) Run(params String[] args)
        {
            // Invoke takes Main's single string[] parameter wrapped inside an object[]. The cast
            // to int expects Main to return its exit code.
            return Capture(() => (int)typeof(Functions).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }

        [Fact]
        public void CompileHandlebarTemplateWritesTheOutputWithFormatDate()
        {
            File.WriteAllText(PathOf("data.json"), @"{ ""name"": ""World"", ""when"": ""2020-01-31T10:00:00"" }");
            // format_date is used three ways: with no argument, with only the date, and with the
            // date plus a format string.
            File.WriteAllText(PathOf("template.hbs"), @"Hello {{name}}|{{format_date}}|{{format_date when}}|{{format_date when ""yyyy-MM-dd""}}");

            // The arguments mix the /, - and -- prefixes, and the function name is lower case, yet
            // the test expects Main to succeed.
            var result = Run(@"/function:compilehandlebartemplate", "-data:" + PathOf("data.json"),
                "--template=" + PathOf("template.hbs"), "/output:" + PathOf("out.txt"));

            Assert.Equal(0, result.Code);
            Assert.Contains("Done", result.Output);
            // The expected output leaves the no-argument call empty. The date alone uses the
            // current culture's short date, and "yyyy-MM-dd" gives 2020-01-31.
            Assert.Equal("Hello World||" + new DateTime(2020, 1, 31, 10, 0, 0).ToShortDateString() + "|2020-01-31",
                File.ReadAllText(PathOf("out.txt")));
        }

        [Fact]
        public void UnknownOrMissingFunctionPrintsUsage()
        {
            foreach (var args in new[] { new String[0], new[] { "/function:Nothing" } })
            {
                // Both an empty argument list and an unknown function name are expected to return
                // 1 and print the usage text.
                var result = Run(args);

                Assert.Equal(1, result.Code);
                Assert.Contains("[CompileHandlebarTemplate] [Options]", result.Output);
            }
        }

        [Fact]
        public void MissingOrEmptyParameterStopsWithoutWritingOutput()
        {
            File.WriteAllText(PathOf("data.json"), "{}");

            // "/template:" yields an empty value, which is expected to be reported like a missing
            // one before any output file exists.
            var result = Run("/function:CompileHandlebarTemplate", "/data:" + PathOf("data.json"), "/template:", "/output:" + PathOf("out.txt"));

            Assert.Contains("Please supply the template on the command line.", result.Output);
            Assert.False(File.Exists(PathOf("out.txt")));
        }

        [Fact]
        public void FailureInsideFunctionPrintsExceptionAndReturnsOne()
        {
            // none.json is never written, so reading the data fails. The exception name is
            // expected in the output with exit code 1, instead of the exception escaping Main.
            var result = Run("/function:CompileHandlebarTemplate", "/data:" + PathOf("none.json"),
                "/template:" + PathOf("template.hbs"), "/output:" + PathOf("out.txt"));

            Assert.Equal(1, result.Code);
            Assert.Contains("FileNotFoundException", result.Output);
        }

        [Fact]
        public void ArgumentsFollowTheDocumentedForms()
        {
            // Keys are matched regardless of case. A later /a:again leaves the first value "one"
            // in place. Quotes around values are stripped. A key with no value, such as -flag or
            // the trailing -last, reads as "true". The bare word "stray" becomes no key. The path
            // after -path is taken whole despite its colon.
            var args = new Arguments(new[] { "-a", "one", "--B=two", "/c:\"x:y\"", "/a:again", "-flag", "/d:'q'", "stray", "-path", @"C:\in.json", "-last" });

            Assert.Equal("one", args["A"]);
            Assert.Equal("two", args["b"]);
            Assert.Equal("x:y", args["c"]);
            Assert.Equal("true", args["flag"]);
            Assert.Equal("q", args["d"]);
            Assert.Equal(@"C:\in.json", args["path"]);
            Assert.Equal("true", args["last"]);
            Assert.Null(args["stray"]);
            Assert.Throws<ArgumentException>(() => new Arguments(null));
        }

        [Fact]
        public void OptionalParameterIsAbsentSilently()
        {
            String value = "old";
            // With the final argument false, a missing parameter returns false, sets value to the
            // empty string and prints nothing.
            var result = Capture(() => CommandLineHelper.GetParameter(new Arguments(new String[0]), "data", ref value, false));

            Assert.False(result.Result);
            Assert.Equal(String.Empty, value);
            Assert.Equal(String.Empty, result.Output);
        }

        [Fact]
        public void ConfigReadsConvertsAndDefaults()
        {
            // Expects the test configuration to give Port as 8080. Missing and Empty both fall
            // back to the supplied default.
            Assert.Equal(8080, ServiceUtils.Config<int>("Port"));
            Assert.Equal(5, ServiceUtils.Config("Missing", 5));
            Assert.Equal(7, ServiceUtils.Config("Empty", 7));

            // A failed conversion is expected as an ApplicationException that names the key and
            // the target type, with the FormatException kept inside.
            var error = Assert.Throws<ApplicationException>(() => ServiceUtils.Config<int>("NotANumber"));
            Assert.Contains("NotANumber", error.Message);
            Assert.Contains("Int32", error.Message);
            Assert.IsType<FormatException>(error.InnerException);
        }

        [Fact]
        public void CopyStreamCopiesAllOrStopsWhenAsked()
        {
            var data = new byte[] { 1, 2, 3, 4, 5, 6, 7 };
            var all = new MemoryStream();
            Functions.CopyStream(new MemoryStream(data), all, 3);
            Assert.Equal(data, all.ToArray());

            var part = new MemoryStream();
            int checks = 0;
            // checks++ < 1 is true only the first time it is called. With a 3-byte buffer the
            // expected result is the single chunk {1, 2, 3}.
            Functions.CopyStream(new MemoryStream(data), part, 3, () => checks++ < 1);
            Assert.Equal(new byte[] { 1, 2, 3 }, part.ToArray());
        }

        [Fact]
        public void CertificateAndNullHelpers()
        {
            // Only SslPolicyErrors.None is accepted, and a name mismatch is rejected.
            Assert.True(Functions.RemoteCertValidate(null, null, null, SslPolicyErrors.None));
            Assert.False(Functions.RemoteCertValidate(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            // FormatNull turns null into the empty string and returns other strings unchanged.
            Assert.Equal("", ((String)null).FormatNull());
            Assert.Equal("a", "a".FormatNull());
        }
    }
}
