using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrovex.Plugin.Shared;

/// <summary>
/// Режим воркера-пула. Процесс живёт долго и обрабатывает задачи по одной со stdin: строки
/// «&lt;taskId&gt; &lt;base64 JSON&gt;»; на каждую задачу в stdout ровно одна строка:
/// «DONE:&lt;taskId&gt;» либо «FAIL:&lt;taskId&gt;:&lt;reason&gt;» (переводы строк в reason заменяются
/// пробелами, двоеточия — подчёркиваниями). После старта в stdout — одна строка «READY». Исключения задач
/// не роняют процесс; работа завершается с закрытием stdin или отменой.
/// </summary>
public static class PoolRunner
{
    /// <param name="processAsync">
    /// Делегат задачи: (taskId, сырой base64-JSON, токен отмены). Исключение превращается
    /// в «FAIL:&lt;taskId&gt;:&lt;reason&gt;» и не останавливает воркер.
    /// </param>
    public static async Task RunAsync(Func<string, string, CancellationToken, Task> processAsync, CancellationToken ct = default)
    {
        // Пул-маркер готовности; последующие строки в stdout — ответы на задачи.
        Console.WriteLine("READY");
        // Flushed before the first read so the parent sees READY without waiting on buffered
        // output.
        await Console.Out.FlushAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                // Cancellation during the read ends the loop the same way a closed stdin does.
                line = await Console.In.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (line is null) break; // stdin закрыт — тихий выход

            // Разделитель — первый пробел: base64 сам пробелов не содержит.
            var sep = line.IndexOf(' ');
            // Rejects lines with no space and lines starting with one, which would give an empty
            // task id. "abc eyJ..." gives task id "abc" and passes everything after the first
            // space as the argument.
            if (sep < 1)
            {
                Console.Error.WriteLine($"[pool] malformed line (no space): {line}");
                continue;
            }
            var taskId = line.Substring(0, sep);
            var arg = line.Substring(sep + 1);

            try
            {
                // Tasks run one at a time; the next line is read only after this one finishes.
                await processAsync(taskId, arg, ct);
                Console.WriteLine($"DONE:{taskId}");
            }
            catch (Exception ex)
            {
                // Ответ строчный: переводы строк и двоеточия внутри reason заменяются. Полный текст — stderr.
                var oneLine = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Replace(':', '_');
                // For example, a message "bad: x\ny" is sent as "FAIL:<id>:bad_ x y".
                Console.WriteLine($"FAIL:{taskId}:{oneLine}");
                Console.Error.WriteLine($"[pool] task {taskId} FAILED: {ex}");
            }
            // Flushed after every task so each reply reaches the parent at once.
            await Console.Out.FlushAsync(ct);
        }
    }
}
