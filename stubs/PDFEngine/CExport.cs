// Stand-in for the PDF engine SDK: turns an e-mail into a PDF/A file. MimeKit reads the message;
// its header fields, text and text/plain attachments are written in DejaVu Sans over as many
// pages as they need, and the PDF is made PDF/A at the level given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace CallasSoftware.PDFEngine
{
    public static class CExport
    {
        public enum PTB_EEmailLevel { PTB_EMAIL1_A }
        public enum PTB_EEmailAttachments : uint { PTB_EMAIL_ATT_NONE }
        public enum PTB_EEmailFlags : uint { PTB_EMAIL_NO_FLAGS }
        public enum PTB_EEmailOnError { PTB_EMAIL_ATT_ONERROR_FALLBACK, PTB_EMAIL_ATT_ONERROR_SKIP, PTB_EMAIL_ATT_ONERROR_ABORT }

        public delegate void PTB_EmailAttachmentCB_Net(TStringID idAttachment, PTB_EEmailOnError onerror, IntPtr userData);

        public static CError.PTB_EError PTB_SaveEmailAsPDF(string email, string templateFolder, PTB_EEmailLevel level,
            uint embedAttachments, uint scriptsAndAutorun, PTB_EEmailOnError onError, string includeFilter, string excludeFilter,
            string savePath, PTB_EmailAttachmentCB_Net attachmentCB, IntPtr attachmentData, CProgress.PTB_CommonCB_Net progressCB, IntPtr progressData)
        {
            if (!File.Exists(email))
                return CError.PTB_EError.PTB_eerrFileNotFound;
            MimeMessage message;
            try
            {
                message = MimeMessage.Load(email);
            }
            catch (Exception)
            {
                return CError.PTB_EError.PTB_eerrInputFormat;
            }
            var lines = new List<string> { "From: " + message.From, "To: " + message.To, "Date: " + message.Headers[HeaderId.Date]?.Trim(), "Subject: " + message.Subject, "" };
            lines.AddRange((message.TextBody ?? WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(message.HtmlBody ?? "", "<(br|/p|/div)[^>]*>", "\n"), "<[^>]*>", ""))).Split('\n'));
            foreach (var attachment in message.Attachments)
            {
                string name = attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name ?? "attachment";
                if (attachment is TextPart text && text.IsPlain)
                {
                    lines.Add("");
                    lines.Add("Attachment: " + name);
                    lines.AddRange(text.Text.Split('\n'));
                    continue;
                }
                // An attachment that is not plain text is never converted. It goes to the callback
                // and is then noted, skipped or ends the whole call, as onError says.
                attachmentCB?.Invoke(CStrings.Put(name), onError, attachmentData);
                if (onError == PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_ABORT)
                    return CError.PTB_EError.PTB_eerrCannotSave;
                if (onError == PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_FALLBACK)
                    lines.Add("Attachment not converted: " + name);
            }
            // 90 characters to a line, 58 lines to a page.
            var doc = new PdfDocument();
            var font = new XFont("DejaVu Sans", 10, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            XGraphics page = null;
            double y = 0;
            foreach (var line in lines.Select(l => l.TrimEnd('\r').Replace('\t', ' ')))
                for (int i = 0; i == 0 || i < line.Length; i += 90)
                {
                    if (page == null || y > 800)
                    {
                        page?.Dispose();
                        page = XGraphics.FromPdfPage(doc.AddPage());
                        y = 50;
                    }
                    page.DrawString(line.Substring(i, Math.Min(90, line.Length - i)), font, XBrushes.Black, 50, y);
                    y += 13;
                }
            page.Dispose();
            var pdf = new MemoryStream();
            doc.Save(pdf, false);
            var r = new CPreflight.Run(savePath, level, null)
            {
                Doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify),
                Fix = true,
                Progress = (max, current) => progressCB == null || progressCB(max, current, progressData)
            };
            var err = CPreflight.Process(r);
            CPreflight.PTB_PreflightRelease(r.Id, IntPtr.Zero);
            return err != CError.PTB_EError.PTB_OK ? err : CPreflight.Save(r.Doc, savePath);
        }
    }
}
