namespace Cyrovex.DocAnalyze
{
    /// <summary>
    /// Анализ исходного документа: страницы, текст/сканы, размер и необходимость сплита.
    /// </summary>
    public record DocAnalysisResult
    {
        /// <summary>
        /// Количество страниц исходного файла.
        /// </summary>
        public int PageCount { get; init; }
        
        /// <summary>
        /// Документ уже содержит текстовые слои (OCR-ed).
        /// </summary>
        public bool IsAlreadySearchable { get; init; }
        
        /// <summary>
        /// В документе есть извлекаемый текст.
        /// </summary>
        public bool HasText { get; init; }
        
        /// <summary>
        /// Размер файла в байтах.
        /// </summary>
        public long SizeBytes { get; init; }
        
        /// <summary>
        /// Нужно ли разбивать документ на части.
        /// </summary>
        public bool RequiresSplit { get; init; }
        
        /// <summary>
        /// Рекомендуемое максимальное количество страниц на одну часть.
        /// </summary>
        public int MaxPagesPerPart { get; init; }
    }
}
