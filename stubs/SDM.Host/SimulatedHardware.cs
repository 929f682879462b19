// Stand-in host: the machine's device, simulated. Axes move at their speed in real time within
// their travel; a move beyond it raises an alarm.
using System.Diagnostics;
using SDM.Core.Hardware;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;

namespace SDM.Host;

public sealed class SimulatedAxis(AxisFile file) : IMotionAxis
{
    private readonly object _gate = new();
    private double _position;
    private double _origin;
    private double _target;
    private double _speed;
    private long _startedAt;
    private bool _moving;
    private bool _enabled;
    private bool _homed;
    private bool _alarm;

    public string Key => file.Key;
    public string Name => file.Name;
    public int CardId => file.CardId;
    public int LocalIndex => file.LocalIndex;
    public AxisParam Parameters { get; } = new() { MaxVelocityMmPerSec = file.MaxVelocityMmPerSec };

    public double PositionMm
    {
        get { lock (_gate) return Sample(); }
    }

    public bool IsEnabled
    {
        get { lock (_gate) return _enabled; }
    }

    public bool IsHomed
    {
        get { lock (_gate) return _homed; }
    }

    public bool HasAlarm
    {
        get { lock (_gate) return _alarm; }
    }

    public void Refresh()
    {
        lock (_gate) Sample();
    }

    public Task<bool> EnableAsync(CancellationToken ct)
    {
        lock (_gate) return Task.FromResult(_enabled = !_alarm);
    }

    public Task<bool> DisableAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            Halt();
            _enabled = false;
        }
        return Task.FromResult(true);
    }

    /// <summary>Moves to the home switch at 0 plus the offset, then counts as homed.</summary>
    public async Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct)
    {
        var velocity = options.VelocityMmPerSec > 0 ? options.VelocityMmPerSec : Parameters.HomeVelocityMmPerSec;
        if (!await MoveAbsAsync(options.OffsetMm, velocity, ct: ct)) return false;
        lock (_gate) _homed = true;
        return true;
    }

    public Task<bool> ClearErrorAsync(CancellationToken ct)
    {
        lock (_gate) _alarm = false;
        return Task.FromResult(true);
    }

    public async Task<bool> MoveAbsAsync(double positionMm, double velocityMmPerSec, double? accelerationMmPerSec2 = null, CancellationToken ct = default)
    {
        TimeSpan duration;
        lock (_gate)
        {
            if (!_enabled || _alarm || !(velocityMmPerSec > 0) || !double.IsFinite(positionMm)) return false;
            if (positionMm < file.MinMm || positionMm > file.MaxMm)
            {
                _alarm = true;
                return false;
            }
            duration = Begin(positionMm, velocityMmPerSec);
        }
        try
        {
            await Task.Delay(duration, ct);
        }
        catch (OperationCanceledException)
        {
            lock (_gate) Halt();
            throw;
        }
        lock (_gate) return Sample() == positionMm;
    }

    public Task<bool> MoveRelAsync(double distanceMm, double velocityMmPerSec, double? accelerationMmPerSec2 = null, CancellationToken ct = default) =>
        MoveAbsAsync(PositionMm + distanceMm, velocityMmPerSec, accelerationMmPerSec2, ct);

    /// <summary>Runs toward the end of travel in the velocity's direction until stopped.</summary>
    public Task<bool> StartJogAsync(double velocityMmPerSec, CancellationToken ct)
    {
        lock (_gate)
        {
            if (!_enabled || _alarm || velocityMmPerSec == 0 || !double.IsFinite(velocityMmPerSec)) return Task.FromResult(false);
            Begin(velocityMmPerSec > 0 ? file.MaxMm : file.MinMm, Math.Abs(velocityMmPerSec));
            return Task.FromResult(true);
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        lock (_gate) Halt();
        return Task.CompletedTask;
    }

    private TimeSpan Begin(double target, double velocity)
    {
        _origin = Sample();
        _target = target;
        _speed = Math.Min(velocity, Parameters.MaxVelocityMmPerSec);
        _startedAt = Stopwatch.GetTimestamp();
        _moving = true;
        return TimeSpan.FromSeconds(Math.Abs(target - _origin) / _speed);
    }

    private void Halt()
    {
        Sample();
        _moving = false;
    }

    private double Sample()
    {
        if (!_moving) return _position;
        var travelled = _speed * Stopwatch.GetElapsedTime(_startedAt).TotalSeconds;
        var distance = _target - _origin;
        if (travelled >= Math.Abs(distance))
        {
            _moving = false;
            _position = _target;
        }
        else
        {
            _position = _origin + Math.Sign(distance) * travelled;
        }
        return _position;
    }
}

public sealed record DigitalHandle(string Key, string Name, int CardId, int LocalIndex) : IHardwareHandle;

public sealed class HardwareTable : IHardwareHandleTable
{
    private readonly Dictionary<string, SimulatedAxis> _axes;
    private readonly Dictionary<string, DigitalHandle> _inputs;
    private readonly Dictionary<string, DigitalHandle> _outputs;

    public HardwareTable(HardwareFile file)
    {
        _axes = file.Axes.ToDictionary(axis => axis.Key, axis => new SimulatedAxis(axis), StringComparer.OrdinalIgnoreCase);
        _inputs = file.DigitalInputs.ToDictionary(io => io.Key, ToHandle, StringComparer.OrdinalIgnoreCase);
        _outputs = file.DigitalOutputs.ToDictionary(io => io.Key, ToHandle, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<SimulatedAxis> SimulatedAxes => _axes.Values.ToArray();

    public IReadOnlyList<IMotionAxis> Axes => SimulatedAxes;

    public IMotionAxis GetAxis(string key) => Find(_axes, key, "轴");

    public IHardwareHandle GetDigitalInput(string key) => Find(_inputs, key, "输入");

    public IHardwareHandle GetDigitalOutput(string key) => Find(_outputs, key, "输出");

    private static T Find<T>(Dictionary<string, T> handles, string key, string kind) =>
        handles.TryGetValue(key.Trim(), out var handle) ? handle : throw new KeyNotFoundException($"{kind} '{key}' 不存在。");

    private static DigitalHandle ToHandle(IoFile io) => new(io.Key, io.Name, io.CardId, io.LocalIndex);
}

/// <summary>Moves the axes of a point together; true when every axis arrives.</summary>
public sealed class AxisCoordinator : IMotionAxisCoordinator
{
    public async Task<bool> MoveToPointAsync(IReadOnlyList<IMotionAxis> axes, IReadOnlyList<double> positions, double velocityMmPerSec, CancellationToken ct)
    {
        if (axes.Count == 0 || axes.Count != positions.Count) return false;
        var arrived = await Task.WhenAll(axes.Select((axis, index) => axis.MoveAbsAsync(positions[index], velocityMmPerSec, ct: ct)));
        return arrived.All(item => item);
    }
}
