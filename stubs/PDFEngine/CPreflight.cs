// Stand-in for the PDF engine SDK: checks a PDF against a PDF/A level by five rules, converts it
// to that level with one fixup per rule, keeps each result by its TResultID and writes its XML,
// HTML and MIME HTML reports. It is no renderer: a page image is a blank SVG placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MimeKit;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace CallasSoftware.PDFEngine
{
    public static class CPreflight
    {
        public const uint PTB_MAX_END_PAGE = uint.MaxValue;

        public enum PTB_PRCEDataType { PTB_PRCKDataTypeName, PTB_PRCKDataTypeValueString }
        public enum PTB_EFixupState { PTB_FIXUP_SUCCESS, PTB_FIXUP_FAILED, PTB_FIXUP_NORESPONSE }
        public enum PTB_EHitCBResult { PTB_HITCB_CONTINUE }
        public enum PTB_PRCERuleCheckSeverity { PTB_eHITINFO, PTB_eHITWARNING, PTB_eHITERROR }
        public enum PTB_ESaveAsReason { }
        public enum PTB_ESaveAsReasonPDFX { }
        public enum PTB_EPDFXVersion { }
        public enum PTB_ESaveAsReasonPDFA { }
        public enum PTB_EPDFAVersion
        {
            PTB_PDFA_VERSION_PDFA_1_A, PTB_PDFA_VERSION_PDFA_1_B,
            PTB_PDFA_VERSION_PDFA_2_A, PTB_PDFA_VERSION_PDFA_2_B, PTB_PDFA_VERSION_PDFA_2_U,
            PTB_PDFA_VERSION_PDFA_3_A, PTB_PDFA_VERSION_PDFA_3_B, PTB_PDFA_VERSION_PDFA_3_U
        }
        [Flags]
        public enum PTB_EReportType { PTB_REPORT_XML = 1, PTB_REPORTFORMAT_HTML = 2, PTB_REPORT_RESULT = 0x100 }
        public enum PTB_ETextLineEndings { PTB_IS_UNIX }
        public enum PTB_ETextEncoding { PTB_IS_UTF8 }
        [Flags]
        public enum PTB_EResultParts : uint { PTB_REPORT_RESULTS = 1, PTB_REPORT_PROFILEPAGES = 2, PTB_REPORT_PROFILEPAGEIMAGES = 4 }
        public enum PTB_EResultDetails { PTB_REPORT_SUMMARY }

        public delegate PTB_EHitCBResult PTB_HitCB_Net(TResultID idResult, string ruleName, THitID idHit, PTB_PRCERuleCheckSeverity ruleSev, uint pageNum, IntPtr userData);
        public delegate void PTB_FixupCB_Net(string fixupName, PTB_EFixupState state, TStringID idReason, IntPtr userData);
        public delegate string PTB_SaveCB_Net(TResultID idResult, PTB_ESaveAsReason reason, PTB_ESaveAsReasonPDFX reasonPDFX, PTB_EPDFXVersion versionPDFX, PTB_ESaveAsReasonPDFA reasonPDFA, PTB_EPDFAVersion versionPDFA, TStringID idCurrentPath, IntPtr userData);

        // A check, or with Fix a conversion: what it runs with, and the result that it keeps.
        internal class Run
        {
            public PdfDocument Doc;
            public string File, FontFolder, FontCache, Substitute, OutputIntent;
            public int Part;
            public char Conf;
            public bool Fix;
            public uint Start, End = PTB_MAX_END_PAGE;
            public TResultID Id;
            public PTB_HitCB_Net HitCB;
            public IntPtr HitData, FixupData;
            public PTB_FixupCB_Net FixupCB;
            public Func<uint, uint, bool> Progress;
            public List<(string Rule, uint Page)> Hits = new List<(string, uint)>();
            public List<(string Name, PTB_EFixupState State, string Reason)> Fixups = new List<(string, PTB_EFixupState, string)>();
            public List<(double W, double H)> Pages;

            // The level's part and conformance come from the enum value's name, ending in "1_A" or "1A".
            public Run(string file, Enum level, TResultID id)
            {
                string name = level.ToString();
                File = file;
                Part = name[^3] - '0';
                Conf = name[^1];
                Id = id ?? new TResultID();
            }

            public string Level => $"PDF/A-{Part}{char.ToLower(Conf)}";
        }

        static readonly Dictionary<uint, Run> results = new Dictionary<uint, Run>();
        static uint lastResult;

        public static CError.PTB_EError PTB_PRCGetDynParamData(TDynParamID idParam, PTB_PRCEDataType type, TStringID idData)
        {
            CStrings.Put(type == PTB_PRCEDataType.PTB_PRCKDataTypeName ? idParam.name : idParam.value, idData);
            return CError.PTB_EError.PTB_OK;
        }

        public static CError.PTB_EError PTB_PRCSetDynParamValueString(TDynParamID idParam, string value)
        {
            idParam.value = value;
            return CError.PTB_EError.PTB_OK;
        }

        public static CError.PTB_EError PTB_CheckPDFA(string file, PTB_EPDFAVersion level,
            PTB_HitCB_Net hitCB, IntPtr hitData, CProgress.PTB_PreflightCB_Net progressCB, IntPtr progressData,
            string settings, TResultID idResult, IntPtr asyncRequest)
        {
            // settings and asyncRequest are taken and not used; the check runs to its end before
            // this returns.
            return Process(new Run(file, level, idResult) { HitCB = hitCB, HitData = hitData, Progress = Progress(progressCB, progressData) });
        }

        // The two unnamed flags and the XMP fields are taken and not used by this stand-in; its XMP
        // fixup always writes a new packet, whatever removeXmpMetadata says.
        public static CError.PTB_EError PTB_ConvertPDFA(string file, PTB_EPDFAVersion level,
            PTB_FixupCB_Net fixupCB, IntPtr fixupData, PTB_HitCB_Net hitCB, IntPtr hitData,
            CProgress.PTB_PreflightCB_Net progressCB, IntPtr progressData, PTB_SaveCB_Net saveCB, IntPtr saveData,
            string fontFolder, string fontCacheFolder, string substituteFile, string outputIntentFile,
            bool removeXmpMetadata, bool flag1, string xmpUser, string xmpCreator, string xmpProducer, string xmpTitle, string xmpAuthor,
            bool flag2, uint startPage, uint endPage, string settings, TResultID idResult, IntPtr asyncRequest)
        {
            var r = new Run(file, level, idResult)
            {
                Fix = true, FixupCB = fixupCB, FixupData = fixupData, HitCB = hitCB, HitData = hitData,
                Progress = Progress(progressCB, progressData), FontFolder = fontFolder, FontCache = fontCacheFolder,
                Substitute = substituteFile, OutputIntent = outputIntentFile, Start = startPage, End = endPage
            };
            var err = Process(r);
            if (err != CError.PTB_EError.PTB_OK)
                return err;
            string proposed = Path.ChangeExtension(file, null) + "_pdfa.pdf";
            return Save(r.Doc, saveCB == null ? proposed : saveCB(r.Id, default, default, default, default, level, CStrings.Put(proposed), saveData));
        }

        public static CError.PTB_EError PTB_Report(TResultID idResult, string path, PTB_EReportType type,
            PTB_ETextLineEndings lineEndings, PTB_ETextEncoding encoding, uint parts, PTB_EResultDetails details,
            string settings, CProgress.PTB_PreflightCB_Net progressCB, IntPtr progressData, uint startPage, uint endPage,
            IntPtr asyncRequest)
        {
            if (idResult == null || !results.TryGetValue(idResult.id, out var r))
                return CError.PTB_EError.PTB_eerrParameter;
            bool images = (parts & (uint)PTB_EResultParts.PTB_REPORT_PROFILEPAGEIMAGES) != 0;
            string text;
            if (type.HasFlag(PTB_EReportType.PTB_REPORT_XML))
                text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + new XElement("report",
                    new XAttribute("file", r.File), new XAttribute("level", r.Level),
                    new XElement("summary", new XAttribute("errors", r.Hits.Count), new XAttribute("warnings", 0), new XAttribute("infos", 0)),
                    new XElement("hits", r.Hits.Select(h => new XElement("hit", new XAttribute("severity", "Error"), new XAttribute("page", h.Page), h.Rule))),
                    new XElement("fixups", r.Fixups.Select(f => new XElement("fixup", new XAttribute("status", Status(f.State)), new XAttribute("reason", f.Reason), f.Name))));
            else if (type.HasFlag(PTB_EReportType.PTB_REPORTFORMAT_HTML))
                text = Html(r.Level + " report: " + Path.GetFileName(r.File),
                    new XElement("p", $"{r.Hits.Count} errors, 0 warnings, 0 infos"),
                    new XElement("table", Row("th", "Severity", "Page", "Rule"), r.Hits.Select(h => Row("td", "Error", h.Page, h.Rule))),
                    new XElement("table", Row("th", "Fixup", "Status", "Reason"), r.Fixups.Select(f => Row("td", f.Name, Status(f.State), f.Reason))),
                    images ? r.Pages.Select((p, i) => new XElement("img", new XAttribute("src", $"cid:page{i + 1}"))) : null);
            else
                return CError.PTB_EError.PTB_eerrParameter;
            try
            {
                if (!images || type.HasFlag(PTB_EReportType.PTB_REPORT_XML))
                {
                    File.WriteAllText(path, text);
                    return CError.PTB_EError.PTB_OK;
                }
                // MIME needs CRLF between its parts; the report itself, base64 encoded, keeps Unix line endings.
                var related = new MultipartRelated { Root = new TextPart("html") { Text = text, ContentTransferEncoding = ContentEncoding.Base64 } };
                for (int i = 0; i < r.Pages.Count; i++)
                    related.Add(new MimePart("image", "svg+xml")
                    {
                        ContentId = $"page{i + 1}",
                        Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(PageSvg(r.Pages[i], i + 1)))),
                        ContentTransferEncoding = ContentEncoding.Base64
                    });
                var options = FormatOptions.Default.Clone();
                options.NewLineFormat = NewLineFormat.Dos;
                new MimeMessage { Subject = r.Level + " report", Body = related }.WriteTo(options, path);
                return CError.PTB_EError.PTB_OK;
            }
            catch (Exception)
            {
                return CError.PTB_EError.PTB_eerrCannotSave;
            }
        }

        public static CError.PTB_EError PTB_PreflightRelease(TResultID idResult, IntPtr asyncRequest)
        {
            return idResult != null && results.Remove(idResult.id) ? CError.PTB_EError.PTB_OK : CError.PTB_EError.PTB_eerrParameter;
        }

        static Func<uint, uint, bool> Progress(CProgress.PTB_PreflightCB_Net progressCB, IntPtr userData)
        {
            return (max, current) => progressCB == null || progressCB(max, current, default, new TStringID(), userData);
        }

        static string Status(PTB_EFixupState state) => state.ToString().Substring("PTB_FIXUP_".Length);

        internal static XElement Row(string cell, params object[] values) => new XElement("tr", values.Select(v => new XElement(cell, v)));

        internal static string Html(string title, params object[] body) => "<!DOCTYPE html>\n" + new XElement("html",
            new XElement("head", new XElement("meta", new XAttribute("charset", "utf-8")), new XElement("title", title)),
            new XElement("body", new XElement("h1", title), body));

        internal static string PageSvg((double W, double H) page, int number) =>
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{page.W:0}\" height=\"{page.H:0}\"><rect width=\"100%\" height=\"100%\" fill=\"white\" stroke=\"gray\"/><text x=\"50%\" y=\"50%\" text-anchor=\"middle\">{number}</text></svg>";

        internal static List<(double W, double H)> Sizes(PdfDocument doc) => doc.Pages.Cast<PdfPage>().Select(p => (p.Width.Point, p.Height.Point)).ToList();

        internal static CError.PTB_EError Open(string file, out PdfDocument doc)
        {
            doc = null;
            if (!File.Exists(file))
                return CError.PTB_EError.PTB_eerrFileNotFound;
            try
            {
                doc = PdfReader.Open(file, PdfDocumentOpenMode.Modify);
                return CError.PTB_EError.PTB_OK;
            }
            catch (Exception)
            {
                return CError.PTB_EError.PTB_eerrInputFormat;
            }
        }

        internal static CError.PTB_EError Save(PdfDocument doc, string path)
        {
            try
            {
                doc.Save(path);
                return CError.PTB_EError.PTB_OK;
            }
            catch (Exception)
            {
                return CError.PTB_EError.PTB_eerrCannotSave;
            }
        }

        // A new indirect dictionary, a stream when data is given.
        internal static PdfDictionary Dict(PdfDocument doc, byte[] data, params (string Key, PdfItem Value)[] items)
        {
            var dict = new PdfDictionary(doc);
            foreach (var (key, value) in items)
                dict.Elements[key] = value;
            if (data != null)
                dict.CreateStream(data);
            doc.Internals.AddObject(dict);
            return dict;
        }

        internal static string Xmp(PdfDocument doc)
        {
            var stream = doc.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream;
            return stream == null ? "" : Encoding.UTF8.GetString(stream.UnfilteredValue);
        }

        // Whether the XMP text gives the property this value, as an element or an attribute.
        internal static bool XmpHas(string xmp, string property, string value) =>
            Regex.IsMatch(xmp, property + "(\\s*=\\s*[\"']|>)\\s*" + Regex.Escape(value ?? "") + "\\b");

        internal static void SetXmp(PdfDocument doc, int part, char conf, string extra)
        {
            string xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
                "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n<rdf:Description rdf:about=\"\" " +
                $"xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>{part}</pdfaid:part><pdfaid:conformance>{conf}</pdfaid:conformance></rdf:Description>\n" +
                extra + "</rdf:RDF></x:xmpmeta>\n<?xpacket end=\"w\"?>";
            doc.Internals.Catalog.Elements["/Metadata"] = Dict(doc, Encoding.UTF8.GetBytes(xmp),
                ("/Type", new PdfName("/Metadata")), ("/Subtype", new PdfName("/XML"))).Reference;
        }

        // Opens the file unless the run has its document, checks every rule and keeps the result.
        // A conversion that leaves hits is an error; a check that finds hits is not.
        internal static CError.PTB_EError Process(Run r)
        {
            var err = r.Doc != null ? CError.PTB_EError.PTB_OK : Open(r.File, out r.Doc);
            if (err != CError.PTB_EError.PTB_OK)
                return err;
            // Result IDs count up from one across every run in the process and live in one static
            // dictionary with no locking. This matches the threadSafe false that the version call
            // gives.
            r.Id.id = ++lastResult;
            results[r.Id.id] = r;
            var doc = r.Doc;
            var catalog = doc.Internals.Catalog;
            r.Pages = Sizes(doc);
            int max = r.Part == 1 ? 14 : 17;
            Rule(r, doc.Version > max, $"PDF version above 1.{max % 10}", 0, $"Set PDF version to 1.{max % 10}", () =>
            {
                doc.Version = max;
                return null;
            });
            Rule(r, !XmpHas(Xmp(doc), "pdfaid:part", r.Part.ToString()) || !XmpHas(Xmp(doc), "pdfaid:conformance", r.Conf.ToString()),
                $"XMP metadata without {r.Level} identification", 0, $"Write XMP metadata with {r.Level} identification", () =>
            {
                SetXmp(doc, r.Part, r.Conf, "");
                return null;
            });
            var intents = catalog.Elements.GetArray("/OutputIntents");
            bool hasIntent = intents != null && Enumerable.Range(0, intents.Elements.Count)
                .Any(i => intents.Elements.GetDictionary(i)?.Elements.GetDictionary("/DestOutputProfile")?.Stream != null);
            Rule(r, !hasIntent, "No output intent with an ICC profile", 0, "Add output intent", () => AddOutputIntent(r));
            for (int i = 0; i < r.Pages.Count; i++)
            {
                var fonts = doc.Pages[i].Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/Font");
                if (fonts != null && i >= r.Start && i <= r.End)
                    foreach (var key in fonts.Elements.Keys)
                    {
                        var font = fonts.Elements.GetDictionary(key);
                        var desc = font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0) ?? font;
                        string name = Regex.Replace(font.Elements.GetName("/BaseFont").TrimStart('/'), "^[A-Z]{6}\\+", "");
                        bool embedded = font.Elements.GetName("/Subtype") == "/Type3" ||
                            desc.Elements.GetDictionary("/FontDescriptor")?.Elements.Keys.Any(k => k.StartsWith("/FontFile")) == true;
                        Rule(r, !embedded, "Font not embedded: " + name, (uint)i + 1, "Embed font " + name, () => EmbedFont(r, font, desc, name));
                    }
                r.Progress?.Invoke((uint)r.Pages.Count, (uint)i + 1);
            }
            var names = catalog.Elements.GetDictionary("/Names");
            Rule(r, r.Part < 3 && (names?.Elements.ContainsKey("/EmbeddedFiles") == true || catalog.Elements.ContainsKey("/AF")),
                $"Embedded files in PDF/A-{r.Part}", 0, "Remove embedded files", () =>
            {
                names?.Elements.Remove("/EmbeddedFiles");
                catalog.Elements.Remove("/AF");
                return null;
            });
            return r.Fix && r.Hits.Count > 0 ? CError.PTB_EError.PTB_eerrHitsLeft : CError.PTB_EError.PTB_OK;
        }

        // A hit when the rule is violated. A conversion tries the rule's fixup first, reports it,
        // and keeps the hit only when the fixup gives a reason why it failed.
        static void Rule(Run r, bool violated, string rule, uint page, string fixup, Func<string> fix)
        {
            if (r.Fix)
            {
                string reason = violated ? fix() : null;
                var state = !violated ? PTB_EFixupState.PTB_FIXUP_NORESPONSE
                    : reason == null ? PTB_EFixupState.PTB_FIXUP_SUCCESS : PTB_EFixupState.PTB_FIXUP_FAILED;
                r.Fixups.Add((fixup, state, reason ?? ""));
                r.FixupCB?.Invoke(fixup, state, reason == null ? new TStringID() : CStrings.Put(reason), r.FixupData);
                if (reason == null)
                    return;
            }
            if (violated)
            {
                r.Hits.Add((rule, page));
                r.HitCB?.Invoke(r.Id, rule, new THitID(), PTB_PRCERuleCheckSeverity.PTB_eHITERROR, page, r.HitData);
            }
        }

        // The ICC profile from -i, else the default sRGB profile, as the output intent.
        static string AddOutputIntent(Run r)
        {
            // With no output intent file, a fixed path to an sRGB profile is tried; when no
            // profile with the acsp signature is there, the fixup fails and the hit stays.
            string path = string.IsNullOrEmpty(r.OutputIntent) ? "/usr/share/color/icc/sRGB.icc" : r.OutputIntent;
            byte[] icc = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (icc.Length < 128 || Encoding.ASCII.GetString(icc, 36, 4) != "acsp")
                return "No ICC profile at " + path;
            string space = Encoding.ASCII.GetString(icc, 16, 4);
            var profile = Dict(r.Doc, icc, ("/N", new PdfInteger(space == "CMYK" ? 4 : space == "GRAY" ? 1 : 3)));
            var intent = Dict(r.Doc, null, ("/Type", new PdfName("/OutputIntent")), ("/S", new PdfName("/GTS_PDFA1")),
                ("/OutputConditionIdentifier", new PdfString(Path.GetFileNameWithoutExtension(path))), ("/DestOutputProfile", profile.Reference));
            r.Doc.Internals.Catalog.Elements["/OutputIntents"] = new PdfArray(r.Doc, intent.Reference);
            return null;
        }

        // Embeds <name>.ttf or <name>.otf from the font folder, found through the index that the
        // cache folder keeps, else the substitute font.
        static string EmbedFont(Run r, PdfDictionary font, PdfDictionary desc, string name)
        {
            var index = new Dictionary<string, string>();
            string indexFile = string.IsNullOrEmpty(r.FontCache) ? null : Path.Combine(r.FontCache, "fontindex.txt");
            if (File.Exists(indexFile))
                foreach (var line in File.ReadAllLines(indexFile))
                    index[line.Split('\t')[0]] = line.Split('\t')[1];
            if (Directory.Exists(r.FontFolder))
            {
                foreach (var f in Directory.EnumerateFiles(r.FontFolder, "*", SearchOption.AllDirectories).Where(f => Regex.IsMatch(f, "\\.(ttf|otf)$", RegexOptions.IgnoreCase)))
                    index[Path.GetFileNameWithoutExtension(f)] = Path.GetFullPath(f);
                if (indexFile != null)
                {
                    Directory.CreateDirectory(r.FontCache);
                    File.WriteAllLines(indexFile, index.Select(e => e.Key + "\t" + e.Value));
                }
            }
            string file = index.GetValueOrDefault(name);
            if (!File.Exists(file))
                file = r.Substitute;
            if (!File.Exists(file))
                return $"No font file {name}.ttf or {name}.otf in the font folder, and no substitute font";
            bool otf = file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase);
            byte[] data = File.ReadAllBytes(file);
            var stream = Dict(r.Doc, data, otf ? ("/Subtype", new PdfName("/OpenType")) : ("/Length1", new PdfInteger(data.Length)));
            var descriptor = desc.Elements.GetDictionary("/FontDescriptor");
            if (descriptor == null)
            {
                // A font with no descriptor gets one with fixed metrics here, not metrics read
                // from the font file that is embedded.
                descriptor = Dict(r.Doc, null, ("/Type", new PdfName("/FontDescriptor")), ("/FontName", new PdfName("/" + name)),
                    ("/Flags", new PdfInteger(32)), ("/FontBBox", new PdfArray(r.Doc, new PdfInteger(-200), new PdfInteger(-250), new PdfInteger(1200), new PdfInteger(950))),
                    ("/ItalicAngle", new PdfInteger(0)), ("/Ascent", new PdfInteger(950)), ("/Descent", new PdfInteger(-250)),
                    ("/CapHeight", new PdfInteger(700)), ("/StemV", new PdfInteger(80)));
                desc.Elements["/FontDescriptor"] = descriptor.Reference;
            }
            descriptor.Elements[otf ? "/FontFile3" : "/FontFile2"] = stream.Reference;
            if (desc == font && !otf)
                font.Elements["/Subtype"] = new PdfName("/TrueType");
            return null;
        }
    }
}
