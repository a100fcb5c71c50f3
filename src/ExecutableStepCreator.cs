/*
 * Turns protocol steps into command steps for the instrument connection. The Set methods only
 * store layout, dispenser, plate-move, order and interval settings in fields, and each Create
 * method reads them when it builds its command string. Settings must therefore be set before the
 * steps that use them are created, and a later change affects only steps created after it. Every
 * command but the user message starts with "T" and the timer number. A dispense that names a
 * dispenser missing from DispenserParameters makes the dispense and loop creators return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ExecutionEngine;

namespace Brimerel.MIP.Reader.VarioskanFlash.ExecutionEngine
{
  /// <summary>
  /// Creates the instrument's command steps from the settings it is given.
  /// </summary>
  public class ExecutableStepCreator : IExecutableStepCreator
  {
    #region Fields
    private readonly IInstrumentConnection _connection;
    /// <summary>
    /// Measurement and loop steps read its well numbers, so SetLayout must come before either is
    /// created.
    /// </summary>
    private LayoutData _layoutData;
    private bool _autoPrime;
    private decimal _plateAdapterHeight;
    private UInt32 _plateAcceleration;
    private bool _useSettleDelay;
    private TimeSpan _settleDelay;
    private MovementType _measurementOrder;
    private TimeSpan _wellInterval;
    #endregion

    #region Constructor
    public ExecutableStepCreator(IInstrumentConnection connection)
    {
      _connection = connection;
    }
    #endregion

    #region Settings
    public IEnumerable<IDispenserParameters> DispenserParameters { get; private set; }

    public void SetLayout(LayoutData layoutData)
    {
      _layoutData = layoutData;
    }

    public void SetDispenserParameters(IEnumerable<IDispenserParameters> dispenserParameters, bool autoPrime)
    {
      DispenserParameters = dispenserParameters;
      _autoPrime = autoPrime;
    }

    public void SetCurrentPlateAdapterHeight(decimal height)
    {
      _plateAdapterHeight = height;
    }

    public void SetPlateMoveParameters(UInt32 plateAcceleration, bool useSettleDelay, TimeSpan settleDelay)
    {
      _plateAcceleration = plateAcceleration;
      _useSettleDelay = useSettleDelay;
      _settleDelay = settleDelay;
    }

    public void SetMeasurementOrder(MovementType measurementOrder)
    {
      _measurementOrder = measurementOrder;
    }

    public void SetWellInterval(TimeSpan wellInterval)
    {
      _wellInterval = wellInterval;
    }
    #endregion

    #region Steps
    public IEnumerable<IExecutableStep> CreateInitStep(UInt32 timer, bool useOpticalResponseCorrection, bool incubatorInstalled, bool gasControlInstalled)
    {
      // INIT comes first, then one PRIME per dispenser when auto prime is on, then incubator and
      // gas; with dispenser 1 (syringe 5000), an incubator only and timer 0, this gives T0 INIT
      // orc=off, T0 PRIME dispenser=1 syringe=5000, T0 INCUBATOR ON.
      List<IExecutableStep> steps = new List<IExecutableStep> { Step(timer, "INIT orc=" + (useOpticalResponseCorrection ? "on" : "off")) };
      if (_autoPrime)
      {
        steps.AddRange(DispenserParameters.Select(d => Step(timer, "PRIME dispenser=" + d.Dispenser + " syringe=" + d.SyringeSize)));
      }
      if (incubatorInstalled)
      {
        steps.Add(Step(timer, "INCUBATOR ON"));
      }
      if (gasControlInstalled)
      {
        steps.Add(Step(timer, "GAS ON"));
      }
      return steps;
    }

    public IExecutableStep CreatePlateInStep(UInt32 timer, bool checkPlateInserted)
    {
      // The invariant culture keeps the decimal point fixed, so a height of 12.5 is written as
      // height=12.5 on any machine.
      return Step(timer, "PLATE IN height=" + _plateAdapterHeight.ToString(CultureInfo.InvariantCulture) + (checkPlateInserted ? " check" : ""));
    }

    public IExecutableStep CreatePlateOutStep(UInt32 timer)
    {
      return Step(timer, "PLATE OUT");
    }

    public IExecutableStep CreateProtocolFinalizationStep(UInt32 timer, bool incubatorInstalled, bool gasControlInstalled)
    {
      return Step(timer, "FINALIZE" + (incubatorInstalled ? " incubator=off" : "") + (gasControlInstalled ? " gas=off" : ""));
    }

    public IExecutableStep CreateExecutableStep(IProtocolStep domainStep, UInt32 timer, UInt32 currentIteration)
    {
      // Every well of the layout is measured; with wells 1, 2 and 13 at reading 0 this gives T0
      // MEASURE Absorbance wells=1,2,13 order=Plate acceleration=500 settle=0ms reading=0.
      if (domainStep.Type.IsMeasurementStepType())
      {
        return Step(timer, "MEASURE " + domainStep.Type + " wells=" + string.Join(",", _layoutData.Wells) + " " + PlateMove() + " reading=" + currentIteration);
      }
      // A step that is neither a measurement nor a dispense yields null, and so does a dispense to
      // an unknown dispenser.
      string dispense = domainStep is DispenseStep dispenseStep ? Dispense(dispenseStep) : null;
      return dispense == null ? null : Step(timer, dispense);
    }

    public IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, UInt32 timer, IProtocolStep kineticLoopStep, IProtocolStep wellLoopStep, IEnumerable<IProtocolStep> dispenseSteps)
    {
      WellLoopStep wellLoop = (WellLoopStep)wellLoopStep;
      // Only the first WellCount wells of the layout go in: with wells 1, 2 and 13 and a count of
      // 1, this is wells=1.
      string command = "WELL LOOP wells=" + string.Join(",", _layoutData.Wells.Take(wellLoop.WellCount)) + " interval=" + _wellInterval.TotalMilliseconds + "ms";
      if (kineticLoopStep is IKineticLoopStep kineticLoop)
      {
        command += " | KINETIC readings=" + kineticLoop.Readings + " interval=" + kineticLoop.Interval.TotalMilliseconds + "ms";
      }
      // A null list counts as empty; every element must be a DispenseStep, since the loop casts
      // each one.
      foreach (DispenseStep dispenseStep in dispenseSteps ?? Enumerable.Empty<IProtocolStep>())
      {
        string dispense = Dispense(dispenseStep);
        if (dispense == null)
        {
          // A single unknown dispenser makes the whole loop unsupported.
          return null;
        }
        command += " | " + dispense + " reading=" + dispenseStep.MeasurementIteration;
      }
      return Step(timer, command + " | MEASURE " + measurementStep.Type + " " + PlateMove());
    }

    public IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog)
    {
      // The either-condition wins over time alone, and with neither flag set the message waits for
      // the user.
      string until = timeExpiredOrUserAction ? "time-or-user" : timeExpired ? "time" : "user";
      // This command has no timer prefix, and the message goes between quotes exactly as given.
      return new ExecutableStep(_connection, "MESSAGE \"" + message + "\" until=" + until + " wait=" + wait.TotalMilliseconds + "ms" + (addEntryToRunLog ? " log" : ""));
    }

    public IExecutableStep CreateBackgroundShakeStep(IProtocolStep loopStep, bool onOff, UInt32 timer)
    {
      return Step(timer, "SHAKE " + (onOff ? "ON" : "OFF"));
    }

    public IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, UInt32 timer, TimeSpan time)
    {
      return Step(timer, "TIMER" + (wait ? " wait" : "") + (start ? " start=" + time.TotalMilliseconds + "ms" : ""));
    }
    #endregion

    #region helper functions
    private ExecutableStep Step(UInt32 timer, string command)
    {
      return new ExecutableStep(_connection, "T" + timer + " " + command);
    }

    private string PlateMove()
    {
      // The settle delay is sent only when it is turned on, else 0ms; acceleration 800 with a 50
      // ms delay turned on gives order=Plate acceleration=800 settle=50ms.
      return "order=" + _measurementOrder + " acceleration=" + _plateAcceleration + " settle=" + (_useSettleDelay ? _settleDelay.TotalMilliseconds : 0) + "ms";
    }

    /// <summary>
    /// The dispense command; null when no dispenser has the step's number.
    /// </summary>
    private string Dispense(DispenseStep step)
    {
      // The first dispenser whose number equals the step's number is used; a step for dispenser 2,
      // when only dispenser 1 is known, gets null.
      IDispenserParameters dispenser = DispenserParameters.FirstOrDefault(d => d.Dispenser == step.Dispenser);
      if (dispenser == null)
      {
        return null;
      }
      return "DISPENSE dispenser=" + dispenser.Dispenser + " syringe=" + dispenser.SyringeSize + " speed=" + step.SelectedSpeed + (step.PrimeTip ? " prime" : "");
    }
    #endregion
  }
}
