/*
 * Holds one poll reply. Program serializes it with snake_case names and omits null fields.
 */
namespace TelraRen;

/// <summary>Single-line JSON response.</summary>
internal sealed class SensorSnapshot
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public double? CpuTemp { get; set; }
    public double? GpuTemp { get; set; }
    public double? GpuUsage { get; set; }
}
