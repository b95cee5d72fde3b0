/*
 * Reads CPU temperature, GPU temperature and GPU load through LibreHardwareMonitor. Open must run
 * before Poll, since Poll returns a not_open reply while no Computer exists. Each Poll first
 * refreshes the hardware through UpdateVisitor, then walks the hardware tree recursively. Readings
 * are folded into three running maxima passed by ref, and the result is rounded to one decimal.
 * Dispose closes the Computer and clears it, so later polls report not_open.
 */
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;

namespace TelraRen;

internal sealed class SensorReader : IDisposable
{
    /// <summary>
    /// A sensor counts as a CPU temperature only if its name matches this pattern and does not
    /// match CpuTempSkip. For example, "CPU Package" passes, while "GPU Core" is rejected by the
    /// skip pattern.
    /// </summary>
    private static readonly Regex CpuTempName =
        new("(cpu|core|ccd|tctl|tdie|package|average|socket)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CpuTempSkip =
        new("(gpu|graphics|vram|memory|disk|drive|motherboard|pch|liquid|pump|water)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly UpdateVisitor _visitor = new();
    private Computer? _computer;

    public void Open()
    {
        // Motherboard is enabled because ScanHardware also takes CPU temperatures from motherboard
        // sensors.
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = false,
            IsMotherboardEnabled = true,
            IsControllerEnabled = false,
            IsNetworkEnabled = false,
            IsStorageEnabled = false,
            IsPowerMonitorEnabled = false
        };
        _computer.Open();
    }

    public SensorSnapshot Poll()
    {
        if (_computer is null)
            return new SensorSnapshot { Ok = false, Error = "not_open" };

        // Refreshes sensor values before reading them; skipping this would return values from the
        // previous update.
        _computer.Accept(_visitor);

        double? cpuTemp = null;
        double? gpuTemp = null;
        double? gpuLoad = null;

        foreach (var hardware in _computer.Hardware)
            ScanHardware(hardware, ref cpuTemp, ref gpuTemp, ref gpuLoad);

        // GPU load alone does not make a reply ok; at least one temperature must have been read.
        var ok = cpuTemp is not null || gpuTemp is not null;
        return new SensorSnapshot
        {
            Ok = ok,
            // Every reply with ok false names its cause, so the caller parses one failure format.
            Error = ok ? null : "no_temperature",
            Message = ok ? null : "No CPU or GPU temperature sensor could be read.",
            CpuTemp = Round(cpuTemp),
            GpuTemp = Round(gpuTemp),
            GpuUsage = Round(gpuLoad)
        };
    }

    private static void ScanHardware(
        IHardware hardware,
        ref double? cpuTemp,
        ref double? gpuTemp,
        ref double? gpuLoad)
    {
        // The CPU temperature is the maximum over all matching sensors on CPU and motherboard
        // hardware, including their sub-hardware.
        if (hardware.HardwareType is HardwareType.Cpu or HardwareType.Motherboard)
        {
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType != SensorType.Temperature || sensor.Value is null)
                    continue;

                var name = sensor.Name ?? string.Empty;
                if (!IsCpuTempSensor(name))
                    continue;

                cpuTemp = MaxTemp(cpuTemp, sensor.Value.Value);
            }
        }

        // Within each GPU, core temperature and core load win; other sensors serve only as a
        // fallback. The per-GPU results are then merged across GPUs by maximum.
        if (hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
        {
            double? anyTemp = null;
            double? coreTemp = null;
            double? anyLoad = null;
            double? coreLoad = null;

            foreach (var sensor in hardware.Sensors)
            {
                var name = sensor.Name ?? string.Empty;

                if (sensor.SensorType == SensorType.Temperature && sensor.Value is not null)
                {
                    // Any name containing "Core" counts as a core temperature.
                    if (name.Contains("Core", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase))
                        coreTemp = MaxTemp(coreTemp, sensor.Value.Value);
                    else
                        anyTemp = MaxTemp(anyTemp, sensor.Value.Value);
                }
                else if (sensor.SensorType == SensorType.Load && sensor.Value is not null)
                {
                    // A "Core" load without "Memory" is core load. Other loads naming Memory,
                    // Video or Bus are dropped. For example, "GPU Memory Controller" is ignored,
                    // while "D3D 3D" becomes a fallback load.
                    if (name.Contains("Core", StringComparison.OrdinalIgnoreCase) &&
                        !name.Contains("Memory", StringComparison.OrdinalIgnoreCase))
                        coreLoad = MaxLoad(coreLoad, sensor.Value.Value);
                    else if (!name.Contains("Memory", StringComparison.OrdinalIgnoreCase) &&
                             !name.Contains("Video", StringComparison.OrdinalIgnoreCase) &&
                             !name.Contains("Bus", StringComparison.OrdinalIgnoreCase))
                        anyLoad = MaxLoad(anyLoad, sensor.Value.Value);
                }
            }

            var temp = coreTemp ?? anyTemp;
            var load = coreLoad ?? anyLoad;
            if (temp is not null) gpuTemp = MaxTemp(gpuTemp, temp.Value);
            if (load is not null) gpuLoad = MaxLoad(gpuLoad, load.Value);
        }

        // Recursion lets child hardware feed the same three maxima.
        foreach (var sub in hardware.SubHardware)
            ScanHardware(sub, ref cpuTemp, ref gpuTemp, ref gpuLoad);
    }

    private static bool IsCpuTempSensor(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (CpuTempSkip.IsMatch(name)) return false;
        return CpuTempName.IsMatch(name);
    }

    private static double? MaxTemp(double? current, double value)
    {
        // Keeps readings in [0, 120). For example, with current 55 and value 130, the result stays
        // 55.
        if (value < 0 || value >= 120)
            return current;
        return current is null ? value : Math.Max(current.Value, value);
    }

    private static double? MaxLoad(double? current, double value)
    {
        // Keeps loads in [0, 100], with both ends included.
        if (value < 0 || value > 100)
            return current;
        return current is null ? value : Math.Max(current.Value, value);
    }

    /// <summary>
    /// Rounds to one decimal, so 47.46 becomes 47.5. A null value stays null, and its JSON field is
    /// omitted.
    /// </summary>
    private static double? Round(double? value) =>
        value is null ? null : Math.Round(value.Value, 1);

    public void Dispose()
    {
        // Clearing the field makes a second Dispose do nothing.
        _computer?.Close();
        _computer = null;
    }
}

/// <summary>
/// Refreshes each hardware item and its sub-hardware; sensors and parameters need no action.
/// </summary>
internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer) => computer.Traverse(this);

    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (var sub in hardware.SubHardware)
            sub.Accept(this);
    }

    public void VisitSensor(ISensor sensor)
    {
    }

    public void VisitParameter(IParameter parameter)
    {
    }
}
