// Stand-in for the LibreHardwareMonitorLib package and the sensors under it: the package is not
// served here and these machines have no such hardware. It holds only the members that
// src/SensorReader.cs calls, and its "hardware" is the JSON file named by the environment variable
// LHM_SENSORS_FILE (the README gives its format).
using System.Text.Json.Nodes;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    Motherboard,
    GpuNvidia,
    GpuAmd,
    GpuIntel
}

public enum SensorType
{
    Temperature,
    Load
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

/// <summary>No sensor here has parameters; the type exists for <see cref="IVisitor"/>.</summary>
public interface IParameter
{
}

public sealed class Computer : IComputer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsPowerMonitorEnabled { get; set; }

    public IList<IHardware> Hardware { get; private set; } = [];

    /// <summary>
    /// Builds the file's top-level devices of the enabled kinds, with their sub-hardware. Throws
    /// when the file cannot be read or parsed; with LHM_SENSORS_FILE unset there is no hardware.
    /// </summary>
    public void Open()
    {
        var path = Environment.GetEnvironmentVariable("LHM_SENSORS_FILE");
        if (string.IsNullOrEmpty(path))
            return;

        var devices = FileHardware.Build(path, JsonNode.Parse(File.ReadAllText(path)), []);
        Hardware = devices.Where(IsEnabled).ToList<IHardware>();
    }

    public void Close() => Hardware = [];

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware)
            hardware.Accept(visitor);
    }

    private bool IsEnabled(IHardware hardware) => hardware.HardwareType switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.Motherboard => IsMotherboardEnabled,
        _ => IsGpuEnabled
    };
}

/// <summary>
/// One device of the sensors file. Its route is its index at each level of nesting, so that
/// <see cref="Update"/> finds it again in a fresh read of the file.
/// </summary>
internal sealed class FileHardware : IHardware
{
    private readonly string _file;
    private readonly int[] _route;
    private readonly FileSensor[] _sensors;

    private FileHardware(string file, int[] route, JsonNode node)
    {
        _file = file;
        _route = route;
        HardwareType = Enum.Parse<HardwareType>(node["type"]!.GetValue<string>());
        _sensors = Items(node["sensors"])
            .Select(s => new FileSensor(s["name"]!.GetValue<string>(), Enum.Parse<SensorType>(s["type"]!.GetValue<string>())))
            .ToArray();
        SubHardware = Build(file, node["sub_hardware"], route);
    }

    public HardwareType HardwareType { get; }
    public ISensor[] Sensors => _sensors;
    public IHardware[] SubHardware { get; }

    public static FileHardware[] Build(string file, JsonNode? devices, int[] route) =>
        Items(devices).Select((node, i) => new FileHardware(file, [.. route, i], node)).ToArray();

    /// <summary>
    /// Reads the file again and takes this device's sensor values from it, so a value changed in
    /// the file shows at the next update. Only values are read; devices and sensors stay as opened.
    /// </summary>
    public void Update()
    {
        var node = JsonNode.Parse(File.ReadAllText(_file))![_route[0]]!;
        foreach (var index in _route.Skip(1))
            node = node["sub_hardware"]![index]!;

        var sensors = node["sensors"];
        for (var i = 0; i < _sensors.Length; i++)
            _sensors[i].Value = (float?)sensors![i]!["value"];
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    private static IEnumerable<JsonNode> Items(JsonNode? list) =>
        list?.AsArray().Select(item => item!) ?? [];
}

internal sealed class FileSensor(string name, SensorType sensorType) : ISensor
{
    public string Name { get; } = name;
    public SensorType SensorType { get; } = sensorType;

    /// <summary>Null until the device's first update.</summary>
    public float? Value { get; set; }
}
