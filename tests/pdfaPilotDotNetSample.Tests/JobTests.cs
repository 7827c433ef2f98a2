/*
 * Runs the sample program end to end in two ways: Start launches the built DLL as a separate
 * dotnet process, and Samples calls its private static samples method in-process through
 * reflection, catching what it prints to Console. Each test gets its own temporary folder, made
 * when the class is constructed and deleted in Dispose; P maps file names into that folder.
 * HelveticaPdf always writes in.pdf, and later calls in the same test reuse P("in.pdf"), so it has
 * to run first. Exit code 0 means success and 100 means failure, and the tests check both the
 * printed hit lines and the report files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using Xunit;

namespace CallasSoftware.Sample.Tests
{
    // The jobs print through Console, which is process-wide, so they share one collection.
    [Collection("Console")]
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A fixed system font path; the tests that copy it throw from File.Copy if the font is not
        /// installed.
        /// </summary>
        const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("pdfa").FullName;

        /// <summary>
        /// Deletes recursively because tests create subfolders such as fonts, cache and out.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string P(string name) => Path.Combine(dir, name);

        // The built program as a user starts it: exit code and output.
        static (int Code, string Output) Start(params string[] args)
        {
            // Only standard output is redirected, so stderr from the child process is not
            // captured.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pdfaPilotDotNetSample.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // The output is read to the end before WaitForExit, so the child cannot block on a
            // full pipe while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        // One job behind the keycode check: the program's samples() with the arguments a user types.
        static (int Code, string Output) Samples(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console is process-wide; the original writer is restored in finally even when Invoke
            // throws.
            Console.SetOut(output);
            try
            {
                var samples = Type.GetType("CallasSoftware.Sample.pdfaPilotDotNetSample, pdfaPilotDotNetSample")
                    .GetMethod("samples", BindingFlags.NonPublic | BindingFlags.Static);
                // samples returns the exit code as an int, and the captured text is read only
                // after it returns.
                return ((int)samples.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        // PDF 1.7 with one page that shows text in Helvetica, not embedded.
        string HelveticaPdf()
        {
            // PdfSharpCore takes the version as major×10 plus minor, so 17 gives PDF 1.7.
            var doc = new PdfDocument { Version = 17 };
            var page = doc.AddPage();
            // The font dictionary has no font file, which leaves Helvetica unembedded and produces
            // the "Font not embedded" hit.
            var font = new PdfDictionary(doc);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName("/Helvetica");
            var fonts = new PdfDictionary(doc);
            fonts.Elements["/F1"] = font;
            var resources = new PdfDictionary(doc);
            resources.Elements["/Font"] = fonts;
            page.Elements["/Resources"] = resources;
            // Begins a text object, selects F1 at 24 pt, moves to (72, 700), shows "Hello" and
            // ends the text object.
            page.Contents.CreateSingleContent().Stream.Value = Encoding.ASCII.GetBytes("BT /F1 24 Tf 72 700 Td (Hello) Tj ET");
            doc.Save(P("in.pdf"));
            return P("in.pdf");
        }

        [Fact]
        public void StartShowsVersionAndRefusesTheKeycode()
        {
            // "ABC" is not an accepted keycode, so the program prints its version banner, reports
            // the refusal and exits with 100.
            var (code, output) = Start("ABC", "some.pdf");
            Assert.Equal(100, code);
            Assert.Matches(@"SDK \d+\.\d+\.\d+", output);
            Assert.Contains("Exception catched: PTB_EError: 0x00001007 ( The keycode is refused", output);
            // With only a keycode and no file, the program prints its usage text.
            Assert.Contains("USAGE:", Start("ABC").Output);
        }

        [Fact]
        public void CheckReportsEveryHitAndWritesTheReports()
        {
            var (code, output) = Samples("KEY", HelveticaPdf(), "-l1b", "-x" + P("r.xml"), "-h" + P("r.html"), "-m" + P("r.mht"));
            Assert.Equal(0, code);
            // The "\n" ending means the test expects Unix line endings.
            Assert.EndsWith("DONE\n", output);
            string xml = File.ReadAllText(P("r.xml"));
            // A PDF 1.7 file with an unembedded font breaks four PDF/A-1b rules, and each one must
            // show up on the console and in the XML report.
            foreach (var hit in new[] { "PDF version above 1.4", "XMP metadata without PDF/A-1b identification", "No output intent", "Font not embedded: Helvetica" })
            {
                Assert.Contains("Hit with severity 'Error': " + hit, output);
                Assert.Contains(hit, xml);
            }
            Assert.Contains("page=\"1\">Font not embedded", xml);
            Assert.Contains("<td>Font not embedded: Helvetica</td>", File.ReadAllText(P("r.html")));
            string mht = File.ReadAllText(P("r.mht"));
            Assert.Contains("Content-Type: text/html", mht);
            // The MHT report holds both an HTML part and an SVG part.
            Assert.Contains("Content-Type: image/svg+xml", mht);
            // PDF/A-2 allows PDF 1.7.
            Assert.DoesNotContain("PDF version", Samples("KEY", P("in.pdf"), "-l2b").Output);
        }

        [Fact]
        public void ConversionEmbedsTheFontFromTheFolderAndSaves()
        {
            Directory.CreateDirectory(P("fonts"));
            // The font folder is searched for a file named after the BaseFont, so DejaVu is copied
            // in under the name Helvetica.ttf.
            File.Copy(DejaVu, P("fonts/Helvetica.ttf"));
            var (code, output) = Samples("KEY", HelveticaPdf(), "-l2b", "-o" + P("out.pdf"), "-f" + P("fonts"), "-c" + P("cache"));
            Assert.Equal(0, code);
            Assert.Contains("Fixup \"Embed font Helvetica\"\n  Status: Success", output);
            Assert.Contains("Saving PDF file: " + P("out.pdf"), output);
            // Checking the converted file again must give no hits at all.
            Assert.DoesNotContain("Hit with", Samples("KEY", P("out.pdf"), "-l2b").Output);

            (code, output) = Samples("KEY", P("in.pdf"), "-l2b", "-o" + P("none.pdf"));
            Assert.Equal(100, code);
            Assert.Contains("Status: Failure\n  Reason: No font file Helvetica.ttf", output);
            Assert.Contains("ERROR (err = PTB_eerrHitsLeft)", output);
            Assert.False(File.Exists(P("none.pdf")));
        }

        [Fact]
        public void ConversionFindsFontsThroughTheCacheIndexOrTheSubstituteAndNeedsAnIccProfile()
        {
            Directory.CreateDirectory(P("fonts"));
            File.Copy(DejaVu, P("fonts/Helvetica.ttf"));
            // The first run fills the cache from the font folder, and the second run, given only
            // the cache, still finds the font.
            Assert.Equal(0, Samples("KEY", HelveticaPdf(), "-o" + P("a.pdf"), "-f" + P("fonts"), "-c" + P("cache")).Code);
            Assert.Equal(0, Samples("KEY", P("in.pdf"), "-o" + P("b.pdf"), "-c" + P("cache")).Code);
            // A substitute font file given with -s also makes the conversion succeed.
            Assert.Equal(0, Samples("KEY", P("in.pdf"), "-o" + P("c.pdf"), "-s" + DejaVu).Code);

            // Two hundred bytes of 'x' cannot be read as an ICC profile, so the output intent
            // fixup fails and the "No output intent" hit remains.
            File.WriteAllText(P("bad.icc"), new string('x', 200));
            var (code, output) = Samples("KEY", P("in.pdf"), "-o" + P("d.pdf"), "-s" + DejaVu, "-i" + P("bad.icc"));
            Assert.Equal(100, code);
            Assert.Contains("Fixup \"Add output intent\"\n  Status: Failure\n  Reason: No ICC profile", output);
            Assert.Contains("Hit with severity 'Error': No output intent", output);
        }

        [Fact]
        public void ZugferdInvoiceIsCreatedAndExported()
        {
            // Builds an ordinary PDF whose text is drawn with DejaVu Sans.
            var doc = new PdfDocument();
            using (var page = XGraphics.FromPdfPage(doc.AddPage()))
                page.DrawString("Invoice 471102", new XFont("DejaVu Sans", 12), XBrushes.Black, 72, 72);
            doc.Save(P("plain.pdf"));
            // A minimal invoice document that is embedded as it is written.
            const string invoice = "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\" " +
                "xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\">" +
                "<rsm:ExchangedDocument><ram:ID>471102</ram:ID><ram:TypeCode>380</ram:TypeCode></rsm:ExchangedDocument></rsm:CrossIndustryInvoice>";
            File.WriteAllText(P("invoice.xml"), invoice);
            Assert.Equal(0, Samples("KEY", "--createzugferd", P("plain.pdf"), P("invoice.xml"), P("zf.pdf")).Code);
            // The attached invoice passes PDF/A-3b with no hits, but PDF/A-2b flags it as an
            // embedded file.
            Assert.DoesNotContain("Hit with", Samples("KEY", P("zf.pdf"), "-l3b").Output);
            Assert.Contains("Embedded files in PDF/A-2", Samples("KEY", P("zf.pdf"), "-l2b").Output);

            // Exports into the out folder; the file names begin with "zf", the base name of the
            // input.
            var (code, output) = Samples("KEY", "--exportzugferd", P("zf.pdf"), "31", P("out"));
            Assert.Equal(0, code);
            foreach (var file in new[] { "zf_page1.svg", "factur-x.xml", "zf_xml.html", "zf_synopsis.html", "zf_validation.xml" })
            {
                Assert.Contains("Created: " + P("out/" + file), output);
                Assert.True(File.Exists(P("out/" + file)));
            }
            // The invoice text comes back exactly as it was written.
            Assert.Equal(invoice, File.ReadAllText(P("out/factur-x.xml")));
            string validation = File.ReadAllText(P("out/zf_validation.xml"));
            Assert.Contains("<validation passed=\"true\">", validation);
            Assert.DoesNotContain("\"false\"", validation);
        }

        [Fact]
        public void EmailBecomesAPdfA()
        {
            // A multipart mail with a text body, a text attachment and a binary attachment.
            File.WriteAllText(P("mail.eml"), "From: Ann <ann@example.org>\nTo: Bob <bob@example.org>\nSubject: Meeting\n" +
                "MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: text/plain\n\nFirst line\nSecond line\n" +
                "--b\nContent-Type: text/plain\nContent-Disposition: attachment; filename=notes.txt\n\nNotes\n" +
                "--b\nContent-Type: application/octet-stream\nContent-Disposition: attachment; filename=data.bin\n\nAAAA\n--b--\n");
            var (code, output) = Samples("KEY", "--emailtopdf", P("mail.eml"), P("mail.pdf"));
            Assert.Equal(0, code);
            // The binary attachment cannot be converted, so a fallback is used and the run still
            // ends with code 0.
            Assert.Contains("Attachment could not converted to PDF: data.bin: Used fallback", output);
            Assert.EndsWith("DONE\n", output);
            // The PDF made from the mail must pass PDF/A-1a with no hits.
            Assert.DoesNotContain("Hit with", Samples("KEY", P("mail.pdf"), "-l1a").Output);
        }

        [Fact]
        public void MissingOrWrongInputEndsInAnError()
        {
            File.WriteAllText(P("text.pdf"), "not a PDF");
            // An unclosed element, so the file is not well-formed XML.
            File.WriteAllText(P("bad.xml"), "<invoice>");
            // Pairs each expected error name with its arguments. The whole array is built before
            // the loop, so the HelveticaPdf call in the third entry has already written in.pdf by
            // the time the fourth and fifth entries use it.
            var cases = new[]
            {
                ("PTB_eerrFileNotFound", new[] { "KEY", P("missing.pdf") }),
                ("PTB_eerrInputFormat", new[] { "KEY", P("text.pdf"), "-o" + P("out.pdf") }),
                ("PTB_eerrInputFormat", new[] { "KEY", "--createzugferd", HelveticaPdf(), P("bad.xml"), P("zf.pdf") }),
                ("PTB_eerrNoInvoice", new[] { "KEY", "--exportzugferd", P("in.pdf"), "31", P("out") }),
                ("PTB_eerrParameter", new[] { "KEY", "--exportzugferd", P("in.pdf"), "0", P("out") }),
                ("PTB_eerrFileNotFound", new[] { "KEY", "--emailtopdf", P("missing.eml"), P("mail.pdf") })
            };
            foreach (var (error, args) in cases)
            {
                var (code, output) = Samples(args);
                // Every failure, whatever its cause, gives exit code 100 and prints the error's
                // name.
                Assert.Equal(100, code);
                Assert.Contains($"ERROR (err = {error})", output);
            }
        }
    }
}
