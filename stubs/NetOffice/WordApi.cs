// Stand-in for the NetOffice Word wrapper (NetOffice.WordApi), which NuGet doesn't serve here, and for Word
// behind it: only the members that PdfConverter calls. The conversion itself is handed to LibreOffice (soffice).
using System;
using System.Diagnostics;
using System.IO;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi.Enums
{
    /// <summary>
    /// The flag is ignored and no Word process starts, unlike NetOffice, which creates a Word
    /// application here.
    /// </summary>
    public enum WdSaveFormat { wdFormatPDF }
    public enum WdAlertLevel { wdAlertsNone }
    public enum WdExportFormat { wdExportFormatPDF }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint }
    public enum WdExportRange { wdExportAllDocument }
    public enum WdExportItem { wdExportDocumentContent }
    public enum WdExportCreateBookmarks { wdExportCreateWordBookmarks }
    public enum WdSaveOptions { wdDoNotSaveChanges }
}

namespace NetOffice.WordApi
{
    public class Application : IDisposable
    {
        public Application(bool enableProxyService) { }

        public WdAlertLevel DisplayAlerts { get; set; }
        public bool Visible { get; set; }
        public Documents Documents { get; } = new Documents();

        public void Quit(object saveChanges, object originalFormat, object routeDocument) { }

        public void Dispose() { }
    }

    public class Documents
    {
        public Document Open(object fileName, object confirmConversions, object readOnly, object addToRecentFiles,
            object passwordDocument, object passwordTemplate, object revert, object writePasswordDocument,
            object writePasswordTemplate, object format, object encoding, object visible, object openAndRepair,
            object documentDirection, object noEncodingDialog, object xmlTransform)
        {
            // Every argument but the file name is ignored and the file is not read, unlike Word,
            // which opens and loads it.
            return new Document(Path.GetFullPath((string)fileName));
        }
    }

    public class Document
    {
        private readonly string path;

        internal Document(string path) { this.path = path; }

        public void Activate() { }

        /// <summary>
        /// All export options are ignored and soffice converts the whole file, unlike Word, which
        /// applies range, items and PDF/A settings.
        /// </summary>
        public void ExportAsFixedFormat(string outputFileName, WdExportFormat exportFormat, bool openAfterExport,
            WdExportOptimizeFor optimizeFor, WdExportRange range, int from, int to, WdExportItem item,
            bool includeDocProps, bool keepIRM, WdExportCreateBookmarks createBookmarks, bool docStructureTags,
            bool bitmapMissingFonts, bool useISO19005_1)
        {
            var outDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            try
            {
                var start = new ProcessStartInfo("soffice", $"--headless --convert-to pdf --outdir \"{outDir}\" \"{path}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                string output;
                using (var soffice = Process.Start(start))
                {
                    soffice.StandardInput.Close();
                    var error = soffice.StandardError.ReadToEndAsync();
                    output = soffice.StandardOutput.ReadToEnd() + error.Result;
                    soffice.WaitForExit();
                }
                var pdf = Path.Combine(outDir, Path.GetFileNameWithoutExtension(path) + ".pdf");
                if (!File.Exists(pdf)) throw new IOException("soffice made no PDF: " + output);
                File.Copy(pdf, outputFileName, true);
            }
            finally
            {
                Directory.Delete(outDir, true);
            }
        }
    }
}
