using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelraRen;

/// <summary>
/// C# stdin/stdout sidecar for LibreHardwareMonitor.
///
/// Commands (one per line):
///   poll (or an empty line)
///   quit / exit
///
/// Output is always a single JSON line:
///   {"ok":true,"cpu_temp":47.5,"gpu_temp":52.3,"gpu_usage":12.0}
///   {"ok":false,"error":"...","message":"..."}
/// </summary>
internal static class Program
{
    /// <summary>
    /// Null fields are omitted and names become snake_case, so CpuTemp is written as "cpu_temp".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        bool oneShot = args.Any(a => a is "--once" or "-o");
        // Serving is the default: without "--once", the loop runs even when "--serve" is absent.
        bool serve = args.Any(a => a is "--serve" or "-s") || !oneShot;

        using var reader = new SensorReader();
        try
        {
            reader.Open();
        }
        catch (Exception ex)
        {
            // An init failure still goes to stdout as one JSON line, so the caller parses a single
            // format.
            WriteError("init_failed", ex.Message);
            return 1;
        }

        if (oneShot)
        {
            WriteSnapshot(reader.Poll());
            // With "--serve" as well, the one snapshot is followed by the loop.
            if (!serve)
                return 0;
        }

        string? line;
        // End of input ends the loop just as "quit" does; unknown commands get no reply.
        while ((line = Console.ReadLine()) is not null)
        {
            var cmd = line.Trim().ToLowerInvariant();
            if (cmd is "quit" or "exit")
                break;
            if (cmd is "poll" or "")
                WriteSnapshot(reader.Poll());
        }

        return 0;
    }

    private static void WriteSnapshot(SensorSnapshot snapshot)
    {
        Console.WriteLine(JsonSerializer.Serialize(snapshot, JsonOptions));
        // Flushing after each line lets a piped caller read the reply before sending the next
        // command.
        Console.Out.Flush();
    }

    private static void WriteError(string error, string? message = null)
    {
        WriteSnapshot(new SensorSnapshot { Ok = false, Error = error, Message = message });
    }
}
