// Stand-in for the PDF engine SDK: creates a ZUGFeRD invoice, a PDF/A-3b that embeds the invoice
// XML as factur-x.xml, and exports the parts of one: page images (blank SVG placeholders), the
// XML, an HTML view of it, a synopsis of both and a validation report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PdfSharpCore.Pdf;

namespace CallasSoftware.PDFEngine
{
    public static class CDocuments
    {
        public enum PTB_EExportZUGFeRDParts : uint
        {
            PTB_EXPORTZUGFERD_IMAGES = 1,
            PTB_EXPORTZUGFERD_XML = 2,
            PTB_EXPORTZUGFERD_XMLHTML = 4,
            PTB_EXPORTZUGFERD_SYNOPSIS = 8,
            PTB_EXPORTZUGFERD_VALIDATION = 16,
            PTB_EXPORTZUGFERD_ALL = 31
        }

        public delegate void PTB_ExportZUGFeRDCB_Net(TStringID idFile, IntPtr userData);

        const string invoiceName = "factur-x.xml";

        public static CError.PTB_EError PTB_CreateZUGFeRD(string pdf, string xml, string savePath, CProgress.PTB_CommonCB_Net progressCB, IntPtr userData)
        {
            if (!File.Exists(xml))
                return CError.PTB_EError.PTB_eerrFileNotFound;
            byte[] data = File.ReadAllBytes(xml);
            // The invoice XML only has to parse as XML here; it is not checked against any invoice
            // schema before it is embedded.
            if (Parse(data) == null)
                return CError.PTB_EError.PTB_eerrInputFormat;
            // The PDF is converted to PDF/A-3b with fixups on, and its result is released before
            // the invoice is added, so that conversion cannot be reported afterwards.
            var r = new CPreflight.Run(pdf, CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_3_B, null)
            {
                Fix = true,
                Progress = (max, current) => progressCB == null || progressCB(max, current, userData)
            };
            var err = CPreflight.Process(r);
            CPreflight.PTB_PreflightRelease(r.Id, IntPtr.Zero);
            if (err != CError.PTB_EError.PTB_OK)
                return err;
            var doc = r.Doc;
            var ef = new PdfDictionary(doc);
            ef.Elements["/F"] = CPreflight.Dict(doc, data, ("/Type", new PdfName("/EmbeddedFile")), ("/Subtype", new PdfName("/text/xml"))).Reference;
            var spec = CPreflight.Dict(doc, null, ("/Type", new PdfName("/Filespec")), ("/F", new PdfString(invoiceName)),
                ("/UF", new PdfString(invoiceName)), ("/AFRelationship", new PdfName("/Alternative")), ("/EF", ef));
            var catalog = doc.Internals.Catalog;
            var names = catalog.Elements.GetDictionary("/Names");
            if (names == null)
                catalog.Elements["/Names"] = names = new PdfDictionary(doc);
            names.Elements["/EmbeddedFiles"] = CPreflight.Dict(doc, null, ("/Names", new PdfArray(doc, new PdfString(invoiceName), spec.Reference))).Reference;
            catalog.Elements["/AF"] = new PdfArray(doc, spec.Reference);
            CPreflight.SetXmp(doc, 3, 'B', "<rdf:Description rdf:about=\"\" xmlns:fx=\"urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#\">" +
                $"<fx:DocumentType>INVOICE</fx:DocumentType><fx:DocumentFileName>{invoiceName}</fx:DocumentFileName></rdf:Description>\n");
            return CPreflight.Save(doc, savePath);
        }

        public static CError.PTB_EError PTB_ExportZUGFeRD(string pdf, uint parts, string saveFolder,
            PTB_ExportZUGFeRDCB_Net exportCB, IntPtr exportData, CProgress.PTB_CommonCB_Net progressCB, IntPtr progressData)
        {
            if (parts == 0 || (parts & ~(uint)PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_ALL) != 0)
                return CError.PTB_EError.PTB_eerrParameter;
            var err = CPreflight.Open(pdf, out var doc);
            if (err != CError.PTB_EError.PTB_OK)
                return err;
            // The first embedded file whose name ends in .xml is the invoice.
            var files = doc.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
            string name = null;
            byte[] data = null;
            for (int i = 0; data == null && files != null && i + 1 < files.Elements.Count; i += 2)
            {
                name = files.Elements.GetString(i);
                if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    data = files.Elements.GetDictionary(i + 1)?.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F")?.Stream?.UnfilteredValue;
            }
            if (data == null)
                return CError.PTB_EError.PTB_eerrNoInvoice;
            var x = Parse(data);
            string xmp = CPreflight.Xmp(doc);
            var pages = CPreflight.Sizes(doc);
            var rows = new XElement("table", CPreflight.Row("th", "Element", "Value"),
                x?.Descendants().Where(e => !e.HasElements).Select(e => CPreflight.Row("td", e.Name.LocalName, e.Value)));
            var checks = new (string Name, bool Passed)[]
            {
                ("XML well-formed", x != null),
                ("Invoice root element", x?.Root.Name.LocalName is "CrossIndustryInvoice" or "CrossIndustryDocument"),
                ("Document ID present", x?.Descendants().Any(e => e.Name.LocalName.EndsWith("ExchangedDocument") &&
                    e.Elements().Any(c => c.Name.LocalName == "ID" && c.Value.Trim() != "")) == true),
                ("PDF declares PDF/A-3", CPreflight.XmpHas(xmp, "pdfaid:part", "3")),
                ("XMP names the invoice file", CPreflight.XmpHas(xmp, "fx:DocumentFileName", name))
            };
            string stem = Path.Combine(saveFolder, Path.GetFileNameWithoutExtension(pdf));
            var outputs = pages.Select((p, i) => (PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_IMAGES, $"{stem}_page{i + 1}.svg", (object)CPreflight.PageSvg(p, i + 1))).ToList();
            outputs.Add((PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_XML, Path.Combine(saveFolder, name), data));
            outputs.Add((PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_XMLHTML, stem + "_xml.html", CPreflight.Html("Invoice " + name, rows)));
            outputs.Add((PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_SYNOPSIS, stem + "_synopsis.html", CPreflight.Html("Synopsis of " + Path.GetFileName(pdf),
                pages.Select((p, i) => XElement.Parse(CPreflight.PageSvg(p, i + 1))), rows)));
            outputs.Add((PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_VALIDATION, stem + "_validation.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                new XElement("validation", new XAttribute("passed", checks.All(c => c.Passed)),
                    checks.Select(c => new XElement("check", new XAttribute("name", c.Name), new XAttribute("passed", c.Passed))))));
            try
            {
                Directory.CreateDirectory(saveFolder);
                foreach (var (_, file, content) in outputs.Where(o => (parts & (uint)o.Item1) != 0))
                {
                    if (content is byte[] bytes)
                        File.WriteAllBytes(file, bytes);
                    else
                        File.WriteAllText(file, (string)content);
                    exportCB?.Invoke(CStrings.Put(file), exportData);
                }
            }
            catch (Exception)
            {
                return CError.PTB_EError.PTB_eerrCannotSave;
            }
            // Progress is reported only after all files are written, once for each page, and what
            // the callback returns is ignored.
            for (int i = 0; i < pages.Count; i++)
                progressCB?.Invoke((uint)pages.Count, (uint)i + 1, progressData);
            return CError.PTB_EError.PTB_OK;
        }

        static XDocument Parse(byte[] data)
        {
            try
            {
                return XDocument.Load(new MemoryStream(data));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
