/*
 * Writes each Serilog event twice: as a colored line on the console right away, and as ECS JSON
 * into a bounded queue that a long-running background loop drains. The loop turns queued lines
 * back into CustomLog objects and groups them into batches. It POSTs each batch as one JSON array
 * to the endpoint's /internal/save path, retrying when the send throws. Emit runs on the logging
 * threads and SendLoop on its own task, and they share only the queue. Dispose ends the loop,
 * which first sends whatever is still queued, and only then releases the HttpClient.
 */
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Logging;
using obrono.lib.helpers.Models.Log;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class CustomSerilogSink : ILogEventSink, IDisposable
{
    private readonly string _endpoint;
    private readonly MessageTemplateTextFormatter _consoleFormatter;
    private readonly Serilog.Formatting.ITextFormatter _apiFormatter;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Bounded at 1000 lines; Emit adds with TryAdd, which does not wait, so while 1000 lines are
    /// waiting a new line is not queued and appears only on the console.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new BlockingCollection<string>(1000);
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly Task _backgroundSender;
    private const int BatchSize = 20;
    private const int FlushIntervalMs = 5000;

    public CustomSerilogSink(string endpoint)
    {
        // Adds the /internal/save suffix unless the trimmed address already ends with it, e.g.
        // a/b/ becomes a/b/internal/save, a/internal/save/ is kept as given with its slash, and a
        // null endpoint becomes /internal/save.
        _endpoint = endpoint?.TrimEnd('/').EndsWith("/internal/save") == true ? endpoint : $"{endpoint?.TrimEnd('/')}/internal/save";
        _httpClient = new HttpClient();
        // The :lj format writes string values without quotes and structured values as JSON.
        _consoleFormatter = new MessageTemplateTextFormatter(
            "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
            null);
        _apiFormatter = new EcsJsonFormatter();

        // Unwrap gives the task of the loop itself, so Dispose waits until the last batch is sent.
        _backgroundSender = Task.Factory.StartNew(() => SendLoop(_cts.Token), TaskCreationOptions.LongRunning).Unwrap();
    }

    public void Emit(LogEvent logEvent)
    {
        try
        {
            using (var sw = new StringWriter())
            {
                _consoleFormatter.Format(logEvent, sw);
                var logText = sw.ToString();

                // The previous console color is put back after the line, so later console output
                // keeps its own color.
                var originalColor = Console.ForegroundColor;
                Console.ForegroundColor = GetColor(logEvent.Level);
                Console.WriteLine(logText);
                Console.ForegroundColor = originalColor;
            }

            using (var sw = new StringWriter())
            {
                _apiFormatter.Format(logEvent, sw);
                string log = sw.ToString();

                // Once Dispose has called CompleteAdding, TryAdd throws InvalidOperationException,
                // which the catch below reports.
                _queue.TryAdd(log);
            }
        }
        catch (Exception ex)
        {
            // Any failure while formatting or queuing is printed in red and not rethrown, so it
            // does not reach the code that logged the event.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"[{DateTime.UtcNow:HH:mm:ss} LogSinkError] {ex.Message}");
            Console.ResetColor();
        }
    }

    private ConsoleColor GetColor(LogEventLevel level) => level switch
    {
        LogEventLevel.Information => ConsoleColor.Green,
        LogEventLevel.Warning => ConsoleColor.Yellow,
        LogEventLevel.Error or LogEventLevel.Fatal => ConsoleColor.Red,
        LogEventLevel.Debug => ConsoleColor.Gray,
        LogEventLevel.Verbose => ConsoleColor.DarkGray,
        _ => ConsoleColor.White
    };

    /// <summary>
    /// The batch is a local list used only by this loop, so it is never touched by Emit's threads.
    /// </summary>
    private async Task SendLoop(CancellationToken token)
    {
        var buffer = new System.Collections.Generic.List<CustomLog>();
        var lastFlush = DateTime.UtcNow;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Waits at most 100 ms for a line, so while idle the flush-time and cancellation
                // checks run about every 100 ms.
                if (_queue.TryTake(out var line, 100))
                    AddToBatch(buffer, line);

                var elapsed = (DateTime.UtcNow - lastFlush).TotalMilliseconds;
                // Sends at 20 entries, or when anything is pending and 5000 ms have passed since
                // the last send, e.g. 3 entries after 5 s.
                // The send takes no token, so a batch in flight when Dispose cancels the loop
                // still arrives before Dispose returns.
                if (buffer.Count >= BatchSize || (buffer.Count > 0 && elapsed >= FlushIntervalMs))
                {
                    await SendBatchAsync(buffer);
                    buffer.Clear();
                    lastFlush = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                // After an unexpected error the loop pauses one second before going on, with the
                // buffer kept as it was.
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine($"[{DateTime.UtcNow:HH:mm:ss} LogSinkError] Loop exception: {ex.Message}");
                Console.ResetColor();
                await Task.Delay(1000);
            }
        }

        // After cancellation the lines still in the queue join the buffer, and all of it is sent
        // in one last batch.
        while (_queue.TryTake(out var pending))
            AddToBatch(buffer, pending);

        // Only a non-empty buffer is posted, so disposing with nothing pending sends no request.
        if (buffer.Count > 0)
            await SendBatchAsync(buffer);
    }

    private static void AddToBatch(System.Collections.Generic.List<CustomLog> buffer, string line)
    {
        try
        {
            // A line that fails to parse is reported and left out; the other lines of the batch
            // are unaffected.
            buffer.Add(JsonConvert.DeserializeObject<CustomLog>(line));
        }
        catch (Exception exDeserialize)
        {
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine($"[{DateTime.UtcNow:HH:mm:ss} LogSinkError] Deserialization failed: {exDeserialize.Message}");
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Only exceptions count as failed attempts; a reply with an error status is printed with its
    /// body and not retried. After three exceptions, with pauses of 1, 2 and 3 s after them, 6 s in
    /// all, the batch is given up, and the caller clears the buffer either way.
    /// </summary>
    private async Task SendBatchAsync(System.Collections.Generic.List<CustomLog> logs)
    {
        int attempt = 0;
        while (attempt < 3)
        {
            try
            {
                var content = new StringContent(
                    JsonConvert.SerializeObject(logs),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync(_endpoint, content);
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read only to show it on the console.
                    var body = await response.Content.ReadAsStringAsync();
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine($"[{DateTime.UtcNow:HH:mm:ss} LogSinkWarn] Failed to send logs. Status: {(int)response.StatusCode}, Body: {body}");
                    Console.ResetColor();
                }
                break;
            }
            catch (Exception ex)
            {
                attempt++;
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine($"[{DateTime.UtcNow:HH:mm:ss} LogSinkRetry] Attempt {attempt} failed: {ex.Message}");
                Console.ResetColor();
                await Task.Delay(1000 * attempt);
            }
        }
    }

    public void Dispose()
    {
        // Cancel ends the main loop, CompleteAdding stops new lines so the final drain ends, and
        // Wait holds Dispose until the last batch is posted; the HttpClient is disposed after that
        // because the loop still uses it, and exceptions from the task are ignored.
        _cts.Cancel();
        _queue.CompleteAdding();
        try { _backgroundSender.Wait(); } catch { }
        _httpClient.Dispose();
        _cts.Dispose();
    }
}
