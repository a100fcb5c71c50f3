using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
  public enum StepType { WellLoop, Kinetic, Action, Dispense, Absorbance, Fluorescence, Luminescence }

  public interface IProtocolStep
  {
    StepType Type { get; }
    /// <summary>
    /// The steps inside a loop; empty otherwise.
    /// </summary>
    IList<IProtocolStep> Steps { get; }
  }

  /// <summary>
  /// A step of a protocol; a measurement is a plain step of a measurement type.
  /// </summary>
  public class ProtocolStep : IProtocolStep
  {
    public ProtocolStep(StepType type, params IProtocolStep[] steps)
    {
      Type = type;
      Steps = steps.ToList();
    }

    public StepType Type { get; private set; }
    public IList<IProtocolStep> Steps { get; private set; }
  }

  /// <summary>
  /// Goes well by well through the first wells of the layout.
  /// </summary>
  public class WellLoopStep : ProtocolStep
  {
    public WellLoopStep(int wellCount, params IProtocolStep[] steps) : base(StepType.WellLoop, steps)
    {
      WellCount = wellCount;
    }

    public int WellCount { get; private set; }
  }

  public interface IKineticLoopStep : IProtocolStep
  {
    uint Readings { get; }
    TimeSpan Interval { get; }
    bool BackgroundShake { get; }
  }

  public class KineticLoopStep : ProtocolStep, IKineticLoopStep
  {
    public KineticLoopStep(uint readings, TimeSpan interval, params IProtocolStep[] steps) : base(StepType.Kinetic, steps)
    {
      Readings = readings;
      Interval = interval;
    }

    public uint Readings { get; private set; }
    public TimeSpan Interval { get; private set; }
    public bool BackgroundShake { get; set; }
  }

  /// <summary>
  /// Shows a message; the run goes on when the time has expired, the user has acted, or either.
  /// </summary>
  public class ActionStep : ProtocolStep
  {
    public ActionStep(string message) : base(StepType.Action)
    {
      Message = message;
    }

    public string Message { get; private set; }
    public TimeSpan Wait { get; set; }
    public bool TimeExpired { get; set; }
    public bool TimeExpiredOrUserAction { get; set; }
    public bool UserAction { get; set; }
  }
}
