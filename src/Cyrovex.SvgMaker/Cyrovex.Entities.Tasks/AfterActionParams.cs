using System.Text.Json;
using Cyrovex.OptionsShared.Models.Response;

namespace Cyrovex.Entities.Tasks
{
    /// <summary>
    /// Параметры для завершения задачи
    /// </summary>
    public class AfterActionParams
    {
        /// <summary>
        /// Имя папки задачи
        /// </summary>
        public string FolderName { get; set; }
        /// <summary>
        /// Выходная папка
        /// </summary>
        public string OutputFolder { get; set; }
        /// <summary>
        /// Имя файла для скачивания
        /// </summary>
        public string ResultFileName { get; set; }
        /// <summary>
        /// Локальный путь к файлу для скачивания
        /// </summary>
        public string ResultFilePath { get; set; }
        /// <summary>
        /// Имена файлов для упаковки в архив (скачивания)
        /// </summary>
        public string[] FileNamesForZip { get; set; }
        /// <summary>
        /// Множество файлов для скачивания
        /// </summary>
        public bool MultipleDownloads { get; set; }
        /// <summary>
        /// Транспортный код ошибки файловой обработки.
        /// </summary>
        public FileProcessingErrorCode FileProcessingErrorCode { get; set; }
        /// <summary>
        /// Полезная нагрузка задачи в JSON.
        /// </summary>
        public JsonElement? ResultData { get; set; }

        /// <summary>
        /// Обработка завершилась с ошибкой.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Человекочитаемая причина ошибки.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Заранее сформированный FileResponse.
        /// </summary>
        public JsonElement? PrecomputedResponse { get; set; }
    }

    
}
