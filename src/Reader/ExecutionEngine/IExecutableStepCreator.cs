using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.ExecutionEngine
{
  public interface IInstrumentConnection
  {
    /// <summary>
    /// Sends the command; false: the instrument refused it.
    /// </summary>
    bool SendCommand(string command);
  }

  public abstract class LayoutData
  {
    /// <summary>
    /// The instrument's numbers of the wells in use.
    /// </summary>
    public IList<int> Wells { get; protected set; }
  }

  /// <summary>
  /// Creates the executable steps of a protocol from the settings it is given.
  /// </summary>
  public interface IExecutableStepCreator
  {
    IEnumerable<IDispenserParameters> DispenserParameters { get; }

    void SetLayout(LayoutData layoutData);
    void SetDispenserParameters(IEnumerable<IDispenserParameters> dispenserParameters, bool autoPrime);
    void SetCurrentPlateAdapterHeight(decimal height);
    void SetPlateMoveParameters(UInt32 plateAcceleration, bool useSettleDelay, TimeSpan settleDelay);
    void SetMeasurementOrder(MovementType measurementOrder);
    void SetWellInterval(TimeSpan wellInterval);

    IEnumerable<IExecutableStep> CreateInitStep(UInt32 timer, bool useOpticalResponseCorrection, bool incubatorInstalled, bool gasControlInstalled);
    IExecutableStep CreatePlateInStep(UInt32 timer, bool checkPlateInserted);
    IExecutableStep CreatePlateOutStep(UInt32 timer);
    IExecutableStep CreateProtocolFinalizationStep(UInt32 timer, bool incubatorInstalled, bool gasControlInstalled);
    /// <summary>
    /// Creates a measurement or dispense step; null: the step is not supported.
    /// </summary>
    IExecutableStep CreateExecutableStep(IProtocolStep domainStep, UInt32 timer, UInt32 currentIteration);
    /// <summary>
    /// Creates one instrument step for a well loop; null: the loop is not supported.
    /// </summary>
    IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, UInt32 timer, IProtocolStep kineticLoopStep, IProtocolStep wellLoopStep, IEnumerable<IProtocolStep> dispenseSteps);
    IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog);
    IExecutableStep CreateBackgroundShakeStep(IProtocolStep loopStep, bool onOff, UInt32 timer);
    IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, UInt32 timer, TimeSpan time);
  }
}
