// Stand-in host: the machine file it starts from (the machine document, the simulated hardware and
// the current user).
using SDM.Machine.Configuration;

namespace SDM.Host;

public sealed class MachineFile
{
    /// <summary>Copied into the data folder on the first start; edits go to that copy.</summary>
    public MachineDefinition Document { get; set; } = new();
    public HardwareFile Hardware { get; set; } = new();
    public UserFile User { get; set; } = new();
}

public sealed class HardwareFile
{
    public List<AxisFile> Axes { get; set; } = new();
    public List<IoFile> DigitalInputs { get; set; } = new();
    public List<IoFile> DigitalOutputs { get; set; } = new();
}

public sealed class AxisFile
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int CardId { get; set; }
    public int LocalIndex { get; set; }
    public double MinMm { get; set; } = -1000;
    public double MaxMm { get; set; } = 1000;
    public double MaxVelocityMmPerSec { get; set; } = 100;
}

public sealed class IoFile
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int CardId { get; set; }
    public int LocalIndex { get; set; }
}

public sealed class UserFile
{
    public string Username { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
}
