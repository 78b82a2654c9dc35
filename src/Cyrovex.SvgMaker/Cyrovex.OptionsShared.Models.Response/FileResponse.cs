using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Cyrovex.OptionsShared.Models.Response
{
    /// <summary>
    /// Ответ на операцию обработки файлов.
    /// </summary>
    public class FileResponse 
    {
        public const string CompleteStatus = "Complete";
        public const string ProcessingStatus = "Processing";

        /// <summary>
        /// Промежуточное состояние для длительных AI-endpoint'ов: "бэкенд ещё думает, но уже есть
        /// краткая пользовательская подсказка". Отличается от ProcessingStatus наличием осмысленного
        /// сообщения — UI показывает его как динамическое подводящее сообщение и продолжает опрос.
        /// Код возврата 203 (Non-Authoritative Information) — намеренно отличается от 200 (Complete)
        /// и 204 (Processing), чтобы legacy-клиенты, которые проверяют только 200 как успех,
        /// не приняли Step за финальный ответ.
        /// </summary>
        public const string StepStatus = "Step";
        public int StatusCode     { get; set; }
        /// <summary>
        /// Holds a status constant or free text, since Error, Step and the message constructor
        /// store their message here. Branch on StatusCode instead.
        /// </summary>
        public string Status      { get; set; }
        public string? Text       { get; set; }
        public int ProgressTotal  { get; set; }
        public int ProgressCurrent { get; set; }

        // Для JSON десериализации
        public FileResponse()
        {
            
        }
        
        /// <summary>
        /// The message goes into Status, not Text, and SharedFiles stays null.
        /// </summary>
        public FileResponse(int statusCode, string message)
        {
            Status = message;
            StatusCode = statusCode;
        }
        /// <summary>
        /// A null error gives StatusCode 0 and null Status and Text. SharedFiles and FileName are
        /// not copied from the error.
        /// </summary>
        public FileResponse(FileResponse error, string folderName)
        {
            Status = error?.Status;
            StatusCode = error?.StatusCode ?? 0;
            Text = error?.Text;
            FolderName = folderName;
        }
        public FileResponse(List<FileSafeResult> sharedFiles)
        {
            SharedFiles = sharedFiles;
        }
        /// <summary>
        /// Время последнего обновления папки
        /// </summary>
        public DateTime? Updated { get; set; }
        /// <summary>
        /// Общие файлы
        /// </summary>
        public List<FileSafeResult> SharedFiles { get; set; }
        
        /// <summary> файлы пользователя </summary>
        public Collection<string>? Files { get; set; }

        /// <summary>
        /// Код ошибки обработки файла.
        /// </summary>
        public FileProcessingErrorCode FileProcessingErrorCode { get; set; }

       
        
        /// <summary>
        /// Returns 0 when Files is null. System.Text.Json writes this read-only value but ignores
        /// it when reading.
        /// </summary>
        public int FileCount => Files?.Count ?? 0;
        public string FileName { get; set; }
        public string FolderName { get; set; }
        /// <summary>Transport metadata from the processing item.</summary>
        public object? ResultData { get; set; }

        /// <summary>
        /// Внутренняя ошибка обработки; в JSON не сериализуется.
        /// </summary>
        [JsonIgnore]
        public System.Exception? Exception { get; set; }

        public static FileResponse Complete(List<FileSafeResult> sharedFiles, string folder, string fileName, object? resultData = null)
        {
            var done = new FileResponse(sharedFiles)
            {
                FileName = fileName,
                FolderName = folder,
                Status = CompleteStatus,
                StatusCode = (int) System.Net.HttpStatusCode.OK,
                ResultData = resultData
            };
            return done;
        }

        /// <summary>
        /// Uses an empty SharedFiles list rather than null, so callers can enumerate it. The
        /// exception is never serialized, so Status carries the only detail a client sees.
        /// </summary>
        public static FileResponse Error(string folder, string fileName, string message, System.Exception? ex)
        {
            var done = new FileResponse(new List<FileSafeResult>())
            {
                FileName = fileName,
                FolderName = folder,
                Status = message,
                StatusCode = (int) System.Net.HttpStatusCode.InternalServerError,
                Exception = ex
            };
            return done;
        }
        
        /// <summary>
        /// Polling clients treat 204 as "not done yet". Status is the fixed ProcessingStatus
        /// constant, not a message.
        /// </summary>
        public static FileResponse Process(string folder, string fileName)
        {
            var done = new FileResponse(new List<FileSafeResult>())
            {
                FileName = fileName,
                FolderName = folder,
                Status = ProcessingStatus,
                // NoContent (204) is used for multi-step processing: the client keeps polling without success.
                StatusCode = (int) System.Net.HttpStatusCode.NoContent
            };
            return done;
        }

        /// <summary>
        /// Промежуточный ответ для длительных AI-эндпоинтов. <paramref name="stepMessage"/> — краткая
        /// пользовательская подсказка, которую UI покажет как прогресс-статус, пока бэкенд продолжает работу.
        /// </summary>
        public static FileResponse Step(string folder, string fileName, string stepMessage)
        {
            // Progress fields stay 0. Only the message in Status and the 203 code mark this as a
            // step.
            return new FileResponse(new List<FileSafeResult>())
            {
                FileName = fileName,
                FolderName = folder,
                Status = stepMessage,
                StatusCode = (int) System.Net.HttpStatusCode.NonAuthoritativeInformation,
            };
        }

    }
}
