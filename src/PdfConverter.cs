/*
 * Turns a Word-readable document into a PDF by running a hidden Word instance through NetOffice.
 * It opens the input read-only and exports it with ExportAsFixedFormat, and the finally block
 * quits and disposes Word even when opening or exporting throws.
 */
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using System;

namespace NativeHost.Signer
{
    class PdfConverter
    {
        /// <summary>
        /// Returns true only on success; any exception reaches the caller after Word has shut down.
        /// </summary>
        public static bool Convert(string input, string output, WdSaveFormat format)
        {
            NetOffice.WordApi.Application word = new NetOffice.WordApi.Application(true);
            // With alerts off and the window hidden, Word has no dialog to block on.
            word.DisplayAlerts = WdAlertLevel.wdAlertsNone;
            word.Visible = false;

            object missing = System.Reflection.Missing.Value;
            object readOnly = true;
            object isVisible = true;
            object fileName = input;

            try
            {
                Document doc = word.Documents.Open(fileName, missing, readOnly, missing, missing,
                    missing, missing,
                    missing, missing, missing, missing, isVisible, missing, missing,
                    missing, missing);
                doc.Activate();

                // Exports the whole document for print without opening the result; the trailing
                // flags request Word bookmarks, structure tags, bitmaps for fonts that cannot be
                // embedded, and ISO 19005-1 (PDF/A) output.
                doc.ExportAsFixedFormat(output, WdExportFormat.wdExportFormatPDF, false,
                    WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 0, 0,
                    WdExportItem.wdExportDocumentContent, false, true,
                    WdExportCreateBookmarks.wdExportCreateWordBookmarks, true, true, true);
            }
            finally
            {
                // Closes without saving, so the source file is left unchanged.
                word.Quit(WdSaveOptions.wdDoNotSaveChanges, missing, missing);
                word.Dispose();
            }

            return true;
        }
    }
}
