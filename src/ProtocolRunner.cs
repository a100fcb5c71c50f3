using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ExecutionEngine;
using Brimerel.MIP.Reader.VarioskanFlash.Domain;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;



namespace Brimerel.MIP.Reader.VarioskanFlash.ExecutionEngine
{
  /// <summary>
  /// Implements the ProtocolRunner for the Varioskan Flash
  /// </summary>
  public class ProtocolRunner : ReaderProtocolRunner
  {
    #region Fields
    /// <summary>
    /// Default limit on dispense steps inside a kinetic loop handled by the instrument.
    /// </summary>
    private const int MAX_NUMBER_OF_DISPENSE_STEPS = 1;

    private IExecutableStepCreator _stepCreator;
    #endregion

    #region Properties
    protected virtual int MaxNumberOfDispenseSteps { get { return MAX_NUMBER_OF_DISPENSE_STEPS; } }
    #endregion

    #region Constructor
    /// <summary>
    /// Constructor for executing the protocol with the init, execute and finish methods
    /// </summary>
    /// <param name="stepCreator">Factory class to create the executable protocol steps.</param>
    public ProtocolRunner(IExecutableStepCreator stepCreator)
    {
      _stepCreator = stepCreator;
    }
    #endregion

    #region IProtocolRunner  Members
    /// <summary>
    /// Plate movement is the order used when the protocol sets none.
    /// </summary>
    protected override MovementType DefaultMeasurementOrder { get { return MovementType.Plate; } }
          
    /// <summary>
    /// Initialize the ProtocolRunner
    /// </summary>
    /// <param name="session">Verified protocol to be executed</param>
    /// <param name="leavePlateInAfterExecution"> True: leave plate in the instrument after execution</param>
    /// <param name="trayZHeight">Height of the Tray</param>
    /// <param name="useOpticalResponseCorrection"> Optical response correction parameter</param>
    /// <param name="checkPlateInserted"> Check whether a plate is inserted</param>
    /// <returns> True - Protocol is executable, False - Protocol could not be executed</returns>
    public override bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = default(decimal),
      bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
    {
      LeavePlateInAfterExecution = leavePlateInAfterExecution;

      // Collections are cleared first so steps from a previous run are not executed again.
      ClearCollections();
      LayoutData = CreateLayoutData(session.PlateLayout);
      // The layout must be set on the step creator before any steps are created from it.
      _stepCreator.SetLayout(LayoutData);

      IEnumerable<IDispenserParameters> dispenserParams = session.Instrument.GetDispenserParameters();
      // Dispenser parameters are set before the well loop checks, which look up syringe sizes from
      // them.
      _stepCreator.SetDispenserParameters(dispenserParams, session.Instrument.AutoPrimeSetting);

      _stepCreator.SetCurrentPlateAdapterHeight(trayZHeight);

      UInt32 plateAcceleration = session.PlateLayout.DefaultPlateTemplate.GetPlateAcceleration(session.Instrument.InstrumentType.ProductId);

      TimeSpan settleDelay = session.PlateLayout.DefaultPlateTemplate.GetSettleDelay();

      _stepCreator.SetPlateMoveParameters(plateAcceleration, session.Protocol.UseSettleDelay, settleDelay);

      // The measurement order is only changed when the protocol specifies one; otherwise the
      // current order stays.
      if (session.Protocol.MeasurementOrder.HasValue)
      {
        CurrentMeasurementOrder = (MovementType)session.Protocol.MeasurementOrder;
        _stepCreator.SetMeasurementOrder(session.Protocol.MeasurementOrder.Value);
      }

      _stepCreator.SetWellInterval(session.Protocol.WellInterval);

      IEnumerable<IExecutableStep> initSteps = _stepCreator.CreateInitStep(CommandStepTimer, useOpticalResponseCorrection, session.Instrument.IsIncubatorInstalled(), session.Instrument.IsGasControlInstalled());
      
      // Initialization steps go first in the executable step list.
      ExecutableSteps.AddLast(initSteps);

      // Plate insert step
      IExecutableStep plateInStep = _stepCreator.CreatePlateInStep(CommandStepTimer, checkPlateInserted);
      PlateInSteps.Add(plateInStep);

      // Plate eject step
      IExecutableStep plateOutStep = _stepCreator.CreatePlateOutStep(CommandStepTimer);
      PlateOutSteps.Add(plateOutStep);

      // Finalization
      IExecutableStep protocolFinalizationStep = _stepCreator.CreateProtocolFinalizationStep(CommandStepTimer, session.Instrument.IsIncubatorInstalled(), session.Instrument.IsGasControlInstalled());
      // Finalization is queued before the eject so the plate comes out after the run is finalized.
      ProtocolFinalizationCmds.Enqueue(protocolFinalizationStep);

      // The eject is only queued when the plate is not to be left in the instrument.
      if (LeavePlateInAfterExecution == false)
      {
        // eject command
        PlateOutSteps.ForEach(ProtocolFinalizationCmds.Enqueue);
      }

      // Protocol steps are built last, after all instrument settings are passed to the step
      // creator.
      return InitProtocol(session.Protocol);
    }

    protected override bool IsWellLoopHandledByInstrument(ExecutableProtocolTreeNode node)
    {
      // Decides whether this well loop is sent to the instrument as one step; false means the
      // runner expands it into separate steps.
      if (node.Step is WellLoopStep && node.Children.Count == 1)
      {
        IProtocolStep protocolStep = node.Children[0].Step;
        if (protocolStep.Type.IsMeasurementStepType())
        {
          // Only a measurement step in well loop
          return true;
        }
        else if (node.Children[0].Step.Type == StepType.Kinetic)
        {
          // Check if the kinetic step is supported
          ExecutableProtocolTreeNode kineticStepNode = node.Children[0];
          // A kinetic loop holding just one measurement needs no further checks.
          if (kineticStepNode.Children.Count == 1 && kineticStepNode.Children[0].Step.Type.IsMeasurementStepType())
          {
            // simple kinetic step with 1 measurement step
            return true;
          }
          else
          {
            // more complex measurement step in kinetic loop
            bool foundMeasurement = false;
            int nrDispense = 0;
            bool foundFirstDispense = false;
            bool primeTip = false;
            uint currentSyringeSize = 0;
            Dictionary<int, DispensingSpeedSelection> dispenserSelected = new Dictionary<int, DispensingSpeedSelection>();
            List<int> dispenseMeasurementIters = new List<int>();
            foreach (ExecutableProtocolTreeNode childStep in kineticStepNode.Children)
            {
              if (childStep.Step.Type.IsMeasurementStepType())
              {
                // Only the first measurement is accepted; a second one in the same kinetic loop
                // rejects the loop.
                if (!foundMeasurement)
                {
                  foundMeasurement = true;
                  continue; //Goto next step
                }
                else
                {
                  return false; // multiple measurement step not supported for instrument well loop
                }
              }
              else if (childStep.Step.Type == StepType.Dispense)
              {
                nrDispense++;
                // With the default limit of 1, a second dispense in the kinetic loop rejects it;
                // derived runners can raise the limit by overriding the property.
                if (nrDispense > MaxNumberOfDispenseSteps)
                {
                  return false; // multiple dispense steps not supported by instrument well loop
                }

                DispenseStep dispenseStep = childStep.Step as DispenseStep;

                // Each dispense must target a different measurement iteration; two dispenses into
                // the same iteration make the loop run step by step instead.
                if (dispenseMeasurementIters.Contains(dispenseStep.MeasurementIteration))
                {
                  return false; // multiple dispenses to measurements not supported by instrument well loop
                }
                else
                {
                  dispenseMeasurementIters.Add(dispenseStep.MeasurementIteration);
                }

                // Dispenses after the first must match its prime-tip setting; a mismatch rejects
                // the whole loop.
                if (foundFirstDispense)
                {
                  if (primeTip != dispenseStep.PrimeTip)
                  {
                    return false; // multiple dispenses with different primes not supported by instrument well loop
                  }
                  else if (!primeTip)
                  {
                    //Goto dispenser speed check
                  }
                  else
                  {
                    // Check syringe Size
                    IDispenserParameters dispenserParams = _stepCreator.DispenserParameters.FirstOrDefault(d => (int)d.Dispenser == dispenseStep.Dispenser);
                    // When tips are primed, every dispense must share the first dispenser's
                    // syringe size, since the size is only recorded once on the first dispense.
                    if (currentSyringeSize == dispenserParams.SyringeSize)
                    {
                      //Goto dispenser speed check
                    }
                    else
                    {
                      return false; // Multiple dispenses with different syringe size not supported by instrument well loop
                    }
                  }
                }
                else
                {
                  foundFirstDispense = true;
                  primeTip = dispenseStep.PrimeTip;
                  if (primeTip)
                  {
                    IDispenserParameters dispenserParams = _stepCreator.DispenserParameters.FirstOrDefault(d => (int)d.Dispenser == dispenseStep.Dispenser);
                    currentSyringeSize = dispenserParams.SyringeSize;
                  }
                }

                // Dispense Speed check
                if (dispenserSelected.ContainsKey(dispenseStep.Dispenser))
                {
                  if (dispenserSelected[dispenseStep.Dispenser] == dispenseStep.SelectedSpeed)
                  {
                    //Next Step
                    continue;
                  }
                  else
                  {
                    return false; // multiple dispenses to same pump with differnt speed not supported by instrument well loop
                  }
                }
                else
                {
                  dispenserSelected[dispenseStep.Dispenser] = dispenseStep.SelectedSpeed;
                }
              }
              else
              {
                // Any child other than a measurement or dispense rejects the loop, so it is run
                // step by step.
                return false; // An unsupported step type has been used
              }
            }
            // Dispensing inside the kinetic loop is only handed to the instrument for a
            // single-well loop that has at least one measurement and one dispense; everything else
            // falls through to false.
            if (foundMeasurement && foundFirstDispense)
            {
              WellLoopStep loop = node.Step as WellLoopStep;
              if (loop != null && loop.WellCount == 1)
                return true; //Single well loop with only kinetic step and dispense, all injected
            }
          }
        }
      }
      else if (node.Children.Count == 2)
      {
        // Without a kinetic loop, the only other accepted shape is exactly one dispense followed
        // by one measurement, in that order, in a single-well loop.
        if (StepType.Dispense == node.Children[0].Step.Type && node.Children[1].Step.Type.IsMeasurementStepType())
        {
          WellLoopStep loop = node.Step as WellLoopStep;
          if (loop != null && loop.WellCount == 1)
            return true; //Single well loop with only dispense and measurement step , all injected
        }
      }
      return false;
    }

    // returns kineticLoop if condition find else returns null
    protected override IKineticLoopStep GetKineticLoopFromInstrumentWellLoopStep(ExecutableProtocolTreeNode node)
    {
      // Returns the kinetic loop only when it is the sole child of a well loop; otherwise null.
      if (node.Step is WellLoopStep && node.Children.Count == 1)
      {
        if (node.Children[0].Step.Type == StepType.Kinetic)
        {
          return node.Children[0].Step as IKineticLoopStep;
        }
      }
      return null;
    }

    /// <summary>
    /// Builds one instrument step for a well loop accepted by IsWellLoopHandledByInstrument;
    /// returns false if the loop is not accepted or the step could not be created.
    /// </summary>
    protected override bool CreateInstrumentWellLoopStep(ExecutableProtocolTreeNode node)
    {
      bool result = false;

      IProtocolStep wellLoopStep = null;
      IProtocolStep kineticLoopStep = null;
      IList<IProtocolStep> dispenseSteps = null;
      IProtocolStep measurementStep = null;

      if (IsWellLoopHandledByInstrument(node))
      {
        // The well loop node's own step is passed on as the well loop argument of
        // CreateExecutableLoopStep.
        wellLoopStep = node.Step;
        if (node.Children[0].Step.Type.IsMeasurementStepType())
        {
          measurementStep = node.Children[0].Step;
        }
        else if (node.Children[0].Step.Type == StepType.Kinetic)
        {
          kineticLoopStep = node.Children[0].Step;
          ExecutableProtocolTreeNode kineticStepNode = node.Children[0];
          // This mirrors the shape check above, so a single child here is the measurement step.
          if (kineticStepNode.Children.Count == 1)
          {
            //simple kinetic loop with 1 measurement step
            measurementStep = kineticStepNode.Children[0].Step;
          }
          else
          {
            //more complex kinetic loop than single measurement step
            dispenseSteps = new List<IProtocolStep>();
            foreach (ExecutableProtocolTreeNode childStep in kineticStepNode.Children)
            {
              if (childStep.Step.Type.IsMeasurementStepType())
              {
                // The acceptance check allows only one measurement, so this is assigned once.
                measurementStep = childStep.Step;
              }
              else if (childStep.Step.Type == StepType.Dispense)
              {
                dispenseSteps.Add(childStep.Step);
              }
              else
              {
                //Illegal Command in kinetic loop
                return false;
              }
            }
          }
        }
        else if (node.Children.Count == 2)
        {
          //Only a single dispense and measurement step child of the well loop, but not within kinetic loop
          if (dispenseSteps == null)
          {
            dispenseSteps = new List<IProtocolStep>();
          }

          // Child 0 is the dispense and child 1 the measurement, as required by the acceptance
          // check.
          dispenseSteps.Add(node.Children[0].Step);
          measurementStep = node.Children[1].Step;

        }

        //Call the super class to create the Instrument Well Loop
        result = CreateExecutableLoopStep(measurementStep, kineticLoopStep, dispenseSteps, wellLoopStep);
      }

      return result;
    }

    protected override bool CreateExecutableStep(IProtocolStep domainStep, UInt32 currentIteration = 0)
    {
      IExecutableStep executableStep = _stepCreator.CreateExecutableStep(domainStep, CommandStepTimer, currentIteration);

      // A null step from the creator means the step is not supported, and false is returned
      // without adding anything.
      if (executableStep != null)
      {
        ExecutableSteps.AddLast(executableStep);
        return true;
      }
      return false;
    }

    protected override bool CreateExecutableLoopStep(IProtocolStep measurementStep, IProtocolStep kineticLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null, IProtocolStep wellLoopStep = null)
    {
      IExecutableStep loopStep = _stepCreator.CreateExecutableLoopStep(measurementStep, CommandStepTimer, kineticLoopStep, wellLoopStep, dispenseSteps);
      // Only a created step is appended; null yields false.
      if (loopStep != null)
      {
        ExecutableSteps.AddLast(loopStep);
        return true;
      }
      return false;
    }

    protected override IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired, bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true)
    {
      return _stepCreator.CreateExecutableUserInteractionStep(message, timeExpired, timeExpiredOrUserAction, userAction, wait, addEntryToRunLog);
    }
        
    protected override IExecutableStep CreateBackGroundShakeStep(IProtocolStep loopStep, bool onOff)
    {
      return _stepCreator.CreateBackgroundShakeStep(loopStep, onOff, CommandStepTimer);
    }

    protected override IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, UInt32 timer, TimeSpan time)
    {
      return _stepCreator.CreateWaitStep(loopStep, start, wait, timer, time);
    }
    #endregion

    #region helper functions
    /// <summary>
    /// Builds the instrument-specific layout data from the plate layout.
    /// </summary>
    private LayoutData CreateLayoutData(PlateLayout layout)
    {
      VarioPlateLayoutData layoutData = new VarioPlateLayoutData();
      layoutData.InitializeLayoutData(layout);
      return layoutData;
    }
    #endregion

  }
}
