using System.Diagnostics;
using Xunit;

namespace TelraRen.Tests;

/// <summary>
/// Starts the built program as its caller does, with LHM_SENSORS_FILE naming a device file that
/// the test writes, and checks what it prints and how it exits.
/// </summary>
public sealed class SidecarTests : IDisposable
{
    private const string Simple = """
        [{ "type": "Cpu", "sensors": [{ "type": "Temperature", "name": "CPU Package", "value": 47.5 }] },
         { "type": "GpuNvidia", "sensors": [{ "type": "Temperature", "name": "GPU Core", "value": 52.3 },
                                            { "type": "Load", "name": "GPU Core", "value": 12 }] }]
        """;

    private const string SimpleReply = """{"ok":true,"cpu_temp":47.5,"gpu_temp":52.3,"gpu_usage":12}""";

    private readonly string _file = Path.GetTempFileName();

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void OncePrintsOneSnapshotAndExits()
    {
        var (lines, exitCode) = Run(Simple, "", "--once");

        Assert.Equal([SimpleReply], lines);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void ServeAnswersPollsUntilQuitOrEndOfInput()
    {
        // The unknown command gets no reply, and the poll after "quit" is never read.
        var (lines, exitCode) = Run(Simple, "poll\n\n POLL \nstatus\nquit\npoll\n");
        Assert.Equal([SimpleReply, SimpleReply, SimpleReply], lines);
        Assert.Equal(0, exitCode);

        (lines, exitCode) = Run(Simple, "poll\n", "--serve");
        Assert.Equal([SimpleReply], lines);
        Assert.Equal(0, exitCode);

        // Both flags: the one snapshot, then the loop.
        (lines, exitCode) = Run(Simple, "poll\n", "--once", "-s");
        Assert.Equal([SimpleReply, SimpleReply], lines);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void PollShowsAValueChangedInTheFileSinceTheLastPoll()
    {
        using var process = Start(Simple);
        process.StandardInput.WriteLine("poll");
        Assert.Equal(SimpleReply, process.StandardOutput.ReadLine());

        File.WriteAllText(_file, Simple.Replace("52.3", "71.26"));
        process.StandardInput.WriteLine("poll");
        Assert.Equal("""{"ok":true,"cpu_temp":47.5,"gpu_temp":71.3,"gpu_usage":12}""", process.StandardOutput.ReadLine());

        process.StandardInput.WriteLine("quit");
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void MissingDeviceFileFailsTheStartWithOneJsonLine()
    {
        var (lines, exitCode) = Run(null, "poll\n");

        var line = Assert.Single(lines);
        Assert.StartsWith("""{"ok":false,"error":"init_failed","message":"Could not find file""", line);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void CpuTemperatureIsTheHottestValidMatchingSensor()
    {
        // Each reading above the expected 58.5 is one that a rule must leave out: at the 120 limit,
        // a load, a name outside the list, a name on the skip list.
        var (lines, _) = Run("""
            [{ "type": "Cpu", "sensors": [
                 { "type": "Temperature", "name": "Core #1", "value": 120 },
                 { "type": "Temperature", "name": "Core #2", "value": 47.56 },
                 { "type": "Temperature", "name": "Core #3", "value": null },
                 { "type": "Load", "name": "CPU Total", "value": 99 }] },
             { "type": "Motherboard", "sensors": [
                 { "type": "Temperature", "name": "System", "value": 95 },
                 { "type": "Temperature", "name": "GPU Core", "value": 90 }],
               "sub_hardware": [{ "type": "Motherboard", "sensors": [
                 { "type": "Temperature", "name": "CPU Socket", "value": 58.47 }] }] }]
            """, "", "--once");

        Assert.Equal(["""{"ok":true,"cpu_temp":58.5}"""], lines);
    }

    [Fact]
    public void GpuValuesPreferCoreSensorsAndTakeTheHighestAcrossCards()
    {
        // The first card has core sensors, so its hot spot and other load are left out; the second
        // has none, so its other temperature counts, and its only load outside memory, video and bus
        // (its core load being over 100).
        var (lines, _) = Run("""
            [{ "type": "GpuNvidia", "sensors": [
                 { "type": "Temperature", "name": "GPU Core", "value": 60 },
                 { "type": "Temperature", "name": "GPU Hot Spot", "value": 75 },
                 { "type": "Load", "name": "GPU Core", "value": 70 },
                 { "type": "Load", "name": "D3D Copy", "value": 80 }] },
             { "type": "GpuIntel", "sensors": [
                 { "type": "Temperature", "name": "GPU Memory", "value": 66 },
                 { "type": "Load", "name": "GPU Core", "value": 100.5 },
                 { "type": "Load", "name": "D3D 3D", "value": 55 },
                 { "type": "Load", "name": "GPU Memory", "value": 95 },
                 { "type": "Load", "name": "GPU Video Engine", "value": 96 },
                 { "type": "Load", "name": "GPU Bus", "value": 97 }] }]
            """, "", "--once");

        Assert.Equal(["""{"ok":true,"gpu_temp":66,"gpu_usage":70}"""], lines);
    }

    [Fact]
    public void NoValidTemperatureIsNotOk()
    {
        // Readings below 0 are dropped: the temperature leaves none, the core load leaves the other.
        var (lines, _) = Run("""
            [{ "type": "Cpu", "sensors": [{ "type": "Temperature", "name": "Core #1", "value": -0.5 }] },
             { "type": "GpuAmd", "sensors": [{ "type": "Load", "name": "GPU Core", "value": -1 },
                                           { "type": "Load", "name": "D3D 3D", "value": 30 }] }]
            """, "", "--once");

        Assert.Equal(["""{"ok":false,"error":"no_temperature","message":"No CPU or GPU temperature sensor could be read.","gpu_usage":30}"""], lines);
    }

    /// <summary>Writes the device file, or deletes it when <paramref name="devices"/> is null.</summary>
    private Process Start(string? devices, params string[] args)
    {
        if (devices is null)
            File.Delete(_file);
        else
            File.WriteAllText(_file, devices);

        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TelraRen.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["LHM_SENSORS_FILE"] = _file;
        return Process.Start(info)!;
    }

    /// <summary>Sends the whole input, ends it, and returns every line printed and the exit code.</summary>
    private (string[] Lines, int ExitCode) Run(string? devices, string input, params string[] args)
    {
        using var process = Start(devices, args);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        return (lines, process.ExitCode);
    }
}
