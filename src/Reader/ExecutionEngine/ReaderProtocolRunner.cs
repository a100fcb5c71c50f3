using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Reader.ExecutionEngine
{
  /// <summary>
  /// Base of the reader protocol runners: builds the executable steps of a protocol and runs them in
  /// three phases, init, execute and finish.
  /// </summary>
  public abstract class ReaderProtocolRunner
  {
    #region Fields
    /// <summary>
    /// Instrument timer of the command steps.
    /// </summary>
    protected const UInt32 CommandStepTimer = 0;
    /// <summary>
    /// Instrument timer of the kinetic readings.
    /// </summary>
    private const UInt32 KineticTimer = 1;
    #endregion

    #region Constructor
    protected ReaderProtocolRunner()
    {
      CurrentMeasurementOrder = DefaultMeasurementOrder;
      ExecutableSteps = new LinkedList<IExecutableStep>();
      PlateInSteps = new List<IExecutableStep>();
      PlateOutSteps = new List<IExecutableStep>();
      ProtocolFinalizationCmds = new Queue<IExecutableStep>();
    }
    #endregion

    #region Properties
    public bool LeavePlateInAfterExecution { get; protected set; }
    public LayoutData LayoutData { get; protected set; }
    public MovementType CurrentMeasurementOrder { get; protected set; }
    public LinkedList<IExecutableStep> ExecutableSteps { get; private set; }
    public List<IExecutableStep> PlateInSteps { get; private set; }
    public List<IExecutableStep> PlateOutSteps { get; private set; }
    public Queue<IExecutableStep> ProtocolFinalizationCmds { get; private set; }
    protected abstract MovementType DefaultMeasurementOrder { get; }
    #endregion

    #region Phases
    public abstract bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = default(decimal),
      bool useOpticalResponseCorrection = false, bool checkPlateInserted = false);

    /// <summary>
    /// Executes the steps in order; false at the first that fails.
    /// </summary>
    public bool Execute()
    {
      return ExecutableSteps.All(step => step.Execute());
    }

    /// <summary>
    /// Executes every finalization command; false if any failed.
    /// </summary>
    public bool FinishExecution()
    {
      bool result = true;
      while (ProtocolFinalizationCmds.Count > 0)
      {
        result &= ProtocolFinalizationCmds.Dequeue().Execute();
      }
      return result;
    }
    #endregion

    #region Hooks
    protected abstract bool IsWellLoopHandledByInstrument(ExecutableProtocolTreeNode node);
    protected abstract IKineticLoopStep GetKineticLoopFromInstrumentWellLoopStep(ExecutableProtocolTreeNode node);
    protected abstract bool CreateInstrumentWellLoopStep(ExecutableProtocolTreeNode node);
    protected abstract bool CreateExecutableStep(IProtocolStep domainStep, UInt32 currentIteration = 0);
    protected abstract bool CreateExecutableLoopStep(IProtocolStep measurementStep, IProtocolStep kineticLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null, IProtocolStep wellLoopStep = null);
    protected abstract IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true);
    protected abstract IExecutableStep CreateBackGroundShakeStep(IProtocolStep loopStep, bool onOff);
    protected abstract IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, UInt32 timer, TimeSpan time);
    #endregion

    #region Protocol steps
    protected void ClearCollections()
    {
      ExecutableSteps.Clear();
      PlateInSteps.Clear();
      PlateOutSteps.Clear();
      ProtocolFinalizationCmds.Clear();
    }

    /// <summary>
    /// Appends the plate in steps and the steps of the protocol; false as soon as a step is not
    /// supported.
    /// </summary>
    protected bool InitProtocol(Protocol protocol)
    {
      ExecutableSteps.AddLast(PlateInSteps);
      return InitSteps(protocol.Steps.Select(step => new ExecutableProtocolTreeNode(step)), 0);
    }

    private bool InitSteps(IEnumerable<ExecutableProtocolTreeNode> nodes, UInt32 currentIteration)
    {
      return nodes.All(node => InitStep(node, currentIteration));
    }

    private bool InitStep(ExecutableProtocolTreeNode node, UInt32 currentIteration)
    {
      if (node.Step.Type == StepType.WellLoop)
      {
        if (!IsWellLoopHandledByInstrument(node))
        {
          return InitSteps(node.Children, currentIteration);
        }
        return WithBackgroundShake(GetKineticLoopFromInstrumentWellLoopStep(node), () => CreateInstrumentWellLoopStep(node));
      }
      if (node.Step is IKineticLoopStep loop)
      {
        return WithBackgroundShake(loop, () => InitKineticLoop(node, loop));
      }
      if (node.Step is ActionStep action)
      {
        ExecutableSteps.AddLast(CreateExecutableUserInteractionStep(action.Message, action.TimeExpired, action.TimeExpiredOrUserAction, action.UserAction, action.Wait));
        return true;
      }
      return CreateExecutableStep(node.Step, currentIteration);
    }

    /// <summary>
    /// Runs the kinetic loop reading by reading: each reading waits for the interval of the one
    /// before and starts its own, then runs the children, a dispense only in its own reading.
    /// </summary>
    private bool InitKineticLoop(ExecutableProtocolTreeNode node, IKineticLoopStep loop)
    {
      for (UInt32 reading = 1; reading <= loop.Readings; reading++)
      {
        ExecutableSteps.AddLast(CreateWaitStep(loop, true, reading > 1, KineticTimer, loop.Interval));
        IEnumerable<ExecutableProtocolTreeNode> children = node.Children.Where(child => !(child.Step is DispenseStep dispense) || dispense.MeasurementIteration == reading);
        if (!InitSteps(children, reading))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Creates the steps, with background shake on before and off after them when the loop shakes.
    /// </summary>
    private bool WithBackgroundShake(IKineticLoopStep loop, Func<bool> createSteps)
    {
      bool shake = loop != null && loop.BackgroundShake;
      if (shake)
      {
        ExecutableSteps.AddLast(CreateBackGroundShakeStep(loop, true));
      }
      if (!createSteps())
      {
        return false;
      }
      if (shake)
      {
        ExecutableSteps.AddLast(CreateBackGroundShakeStep(loop, false));
      }
      return true;
    }
    #endregion
  }
}
