// Stand-in for Word Automation Services, which lives in a SharePoint farm and can't be had here:
// only the members that FileConverter calls. SyncConverter hands the real conversion to
// LibreOffice (soffice --headless --convert-to pdf).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Microsoft.Office.Word.Server.Conversions {
    public enum SaveFormat {
        PDF
    }

    public enum SaveBehavior {
        AlwaysOverwrite
    }

    public class ConversionJobSettings {
        public SaveFormat OutputFormat { get; set; }
        public bool EmbedFonts { get; set; }
        public bool AddThumbnail { get; set; }
        public bool DoNotEmbedSystemFonts { get; set; }
        public bool SubsetEmbeddedFonts { get; set; }
        public SaveBehavior OutputSaveBehavior { get; set; }
    }

    public class ConversionItemInfo {
        public bool Succeeded { get; set; }
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }
    }

    public class SyncConverter {
        // The stand-in's own code for a document that LibreOffice could not load.
        public const int ERROR_DOCUMENT_NOT_LOADED = 1;

        private ConversionJobSettings settings;

        public SyncConverter(string serviceApplicationName, ConversionJobSettings settings) {
            this.settings = settings;
        }

        public ConversionItemInfo Convert(Stream source, Stream target) {
            Trace.WriteLine("Word Automation Services: OutputFormat=" + settings.OutputFormat + ", EmbedFonts=" + settings.EmbedFonts);
            // Each conversion has a folder of its own, holding its document, its PDF and its
            // LibreOffice profile, so conversions can run at the same time.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string documentPath = Path.Combine(folder, "document");
            string pdfPath = documentPath + ".pdf";
            Directory.CreateDirectory(folder);
            try {
                byte[] start = new byte[5];
                int length;
                using (FileStream document = File.Create(documentPath)) {
                    source.CopyTo(document);
                    document.Position = 0;
                    length = document.Read(start, 0, start.Length);
                }
                // LibreOffice loads any bytes as plain text, so the import filter is chosen from
                // the first bytes, and a body that is no Word document fails to load.
                string header = Encoding.ASCII.GetString(start, 0, length);
                string filter = header.StartsWith("{\\rtf") ? "Rich Text Format" : header.StartsWith("PK") ? "MS Word 2007 XML" : "MS Word 97";
                ProcessStartInfo startInfo = new ProcessStartInfo("soffice", "--headless -env:UserInstallation=" + new Uri(Path.Combine(folder, "profile")).AbsoluteUri
                    + " --infilter=\"" + filter + "\" --convert-to pdf --outdir \"" + folder + "\" \"" + documentPath + "\"") {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                string errors;
                using (Process process = Process.Start(startInfo)) {
                    errors = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
                // soffice exits with 0 even when the document could not be loaded.
                if (!File.Exists(pdfPath)) {
                    return new ConversionItemInfo { Succeeded = false, ErrorMessage = errors.Trim(), ErrorCode = ERROR_DOCUMENT_NOT_LOADED };
                }
                using (FileStream pdf = File.OpenRead(pdfPath)) {
                    pdf.CopyTo(target);
                }
                return new ConversionItemInfo { Succeeded = true };
            } finally {
                Directory.Delete(folder, true);
            }
        }
    }
}
