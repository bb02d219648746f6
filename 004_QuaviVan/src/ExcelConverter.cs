/*
 * Copies a list item's spreadsheet file into a temporary folder, loads it with GemBox by its
 * extension, and saves it as an .htm file beside the copy before deleting the copy. The HTML path
 * is returned, or an empty string when reading or converting fails. retryNextRun is set true only
 * when the file could not be read.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.Office.Word.Server.Conversions;
using GemBox.Spreadsheet;

namespace QuaviVan
{
    public class ExcelConverter
    {
        private int iLogLevel = 0;

        public ExcelConverter(int logLevel)
        {
            iLogLevel = logLevel;
        }

        public string ConvertExcelToHTML(SPListItem itm, string temporaryPath, ref bool retryNextRun)
        {
            string fileName = temporaryPath + "\\" + itm.Name;
            try {
                byte[] fileArray = itm.File.OpenBinary();
                using (System.IO.FileStream outs = System.IO.File.Create(fileName))
                {
                    outs.Write(fileArray, 0, fileArray.Length);
                    outs.Flush();
                    outs.Close();
                }
            }
            catch (Exception readEx) {
                // Logged with bError false, so this message is written only when the log level is
                // not 0.
                globfunc.WriteToLog(iLogLevel, "ConvertExcelToHTML: Cannot read converted item: " + itm.Name + "  Will try at the next run: " + readEx.Message, false);
                retryNextRun = true;
                return "";
            }
            retryNextRun = false;
            string folder = System.IO.Path.GetDirectoryName(fileName);
            string fileNameWithoutEx = System.IO.Path.GetFileNameWithoutExtension(fileName);
            string ex = System.IO.Path.GetExtension(fileName);
            // For temporaryPath C:\t and item Book.xlsx this gives C:\t\Book.htm; the extension
            // test below ignores case.
            string destFile = folder + "\\" + fileNameWithoutEx + ".htm";
            var htmlOpts = new HtmlExporterOptions { ShowColumnLetters = true, ShowRowNumbers = true, ExportPictures = true,  };
            ExcelFile ef = new ExcelFile();
            try {

                // Any other extension loads nothing, and SaveHtml then runs on the new empty
                // workbook.
                switch (ex.ToLower())
                {
                    case ".csv": ef.LoadCsv(fileName, GemBox.Spreadsheet.CsvType.CommaDelimited); break;
                    case ".xlsx": ef.LoadXlsx(fileName, XlsxOptions.None); break;
                    case ".xlsm": ef.LoadXlsx(fileName, XlsxOptions.None); break;
                    case ".xltm": ef.LoadXlsx(fileName, XlsxOptions.None); break;
                    case ".xltx": ef.LoadXlsx(fileName, XlsxOptions.None); break;
                    case ".xls": ef.LoadXls(fileName, XlsOptions.None); break;
                    case ".xlt": ef.LoadXls(fileName, XlsOptions.None); break;
                }
                ef.SaveHtml(destFile, htmlOpts, true);
            }
            catch ( Exception ex1) {
                globfunc.WriteToLog(iLogLevel, "ConvertExcelToHTML: Cannot convert file: " + fileNameWithoutEx + ex + "  : " + ex1.Message, true);
                destFile = "";
            }
            try {
                // The copy is removed after success or failure, and any error here is ignored; the
                // .htm file is kept for the caller.
                System.IO.File.Delete(fileName);
            }
            catch {
            }
            return destFile;
        }
    }
}
