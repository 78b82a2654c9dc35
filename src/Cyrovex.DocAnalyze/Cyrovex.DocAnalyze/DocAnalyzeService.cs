/*
 * Runs one raw-text extraction over a PDF and derives every field of the analysis from it: page
 * count and text presence come from the extracted items, and size comes from the file itself.
 */
using System;
using System.IO;
using System.Linq;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.DocAnalyze
{
    /// <summary>
    /// Сервис анализа PDF-документов.
    /// </summary>
    public class DocAnalyzeService
    {
        /// <summary>
        /// A document needs splitting only above this count: 101 pages splits, but exactly 100 does
        /// not.
        /// </summary>
        private const int DefaultMaxPagesPerPart = 100;

        /// <summary>
        /// Анализирует файл и возвращает результат.
        /// </summary>
        public DocAnalysisResult Analyze(string inputFile)
        {
            var fileInfo = new FileInfo(inputFile);
            var options = new ExtractTextOptions(TextFormattingMode.Raw);
            options.AddInput(new FileDataSource(inputFile));
            var extractResult = PdfExtractor.Extract(options);

            // Each extracted item counts as a page, with a floor of one, so an empty result still
            // reports 1 page.
            var pageCount = Math.Max(1, extractResult.ResultCollection.Count);
            // A single non-blank item marks the whole document as having text, and that one flag
            // fills both text-related fields.
            var hasText = extractResult.ResultCollection.Any(r => !string.IsNullOrWhiteSpace(r.ToString()));

            return new DocAnalysisResult
            {
                PageCount = pageCount,
                IsAlreadySearchable = hasText,
                HasText = hasText,
                SizeBytes = fileInfo.Length,
                RequiresSplit = pageCount > DefaultMaxPagesPerPart,
                MaxPagesPerPart = DefaultMaxPagesPerPart
            };
        }
    }
}
