/*
 * Runs sessions through a runner whose connection records every command, and checks the exact
 * strings sent. Each session has a 12-column plate with wells A1, A2 and B1 (numbered 1, 2, 13)
 * and a default acceleration of 500. Its instrument has an incubator, no gas control, dispenser 1
 * with a 5000 syringe, and auto prime on. Run clears the record, asserts that all three phases
 * succeed and returns the record, which ProtocolCommands trims to the protocol's own commands.
 * Within one test every run shares the runner, so a measurement order set by one run carries over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ExecutionEngine;
using Brimerel.MIP.Reader.VarioskanFlash.ExecutionEngine;
using Xunit;

namespace Brimerel.MIP.Reader.VarioskanFlash.Tests
{
  public class ProtocolRunnerTests
  {
    /// <summary>
    /// This is the base measurement command; settle=0ms because these protocols leave the settle
    /// delay off, and each test appends the reading.
    /// </summary>
    private const string Measure = "T0 MEASURE Absorbance wells=1,2,13 order=Plate acceleration=500 settle=0ms reading=";
    /// <summary>
    /// Speed Low is the default selection, and no prime flag appears because PrimeTip stays false.
    /// </summary>
    private const string Dispense = "T0 DISPENSE dispenser=1 syringe=5000 speed=Low";

    private readonly InstrumentStandIn _instrument = new InstrumentStandIn();
    private readonly ProtocolRunner _runner;

    public ProtocolRunnerTests()
    {
      _runner = new ProtocolRunner(new ExecutableStepCreator(_instrument));
    }

    #region Run
    [Fact]
    public void RunSendsInitPlateInStepsFinalizationAndPlateOutInOrder()
    {
      // Init commands, plate in, the protocol, finalization and plate out come in that order. With
      // no tray height passed, the height is 0, and the measurement outside any kinetic loop has
      // reading 0.
      Assert.Equal(new[] { "T0 INIT orc=off", "T0 PRIME dispenser=1 syringe=5000", "T0 INCUBATOR ON", "T0 PLATE IN height=0", Measure + "0", Dispense, "T0 FINALIZE incubator=off", "T0 PLATE OUT" },
        Run(Session(new ProtocolStep(StepType.Absorbance), new DispenseStep(1))));
    }

    [Fact]
    public void LeavingThePlateInQueuesNoPlateOut()
    {
      Assert.DoesNotContain("T0 PLATE OUT", Run(Session(new ProtocolStep(StepType.Absorbance)), true));
    }

    [Fact]
    public void OrderSetByAProtocolIsKeptByTheNextThatSetsNone()
    {
      // The first run sets Column; the second protocol sets no order, so Column must still apply.
      Session session = Session(new ProtocolStep(StepType.Absorbance));
      session.Protocol.MeasurementOrder = MovementType.Column;
      Run(session);
      Assert.Contains("order=Column", Run(Session(new ProtocolStep(StepType.Absorbance))).Last(command => command.StartsWith("T0 MEASURE")));
      Assert.Equal(MovementType.Column, _runner.CurrentMeasurementOrder);
    }

    [Fact]
    public void PlateMoveUsesTheProductAccelerationAndTheSettleDelay()
    {
      Session session = Session(new ProtocolStep(StepType.Absorbance));
      session.Protocol.UseSettleDelay = true;
      session.PlateLayout.DefaultPlateTemplate.SettleDelayMilliseconds = 50;
      // Key 0 is the product id of a fresh InstrumentType, so 800 replaces the default 500.
      session.PlateLayout.DefaultPlateTemplate.PlateAccelerations[0] = 800;
      Assert.Contains(Run(session), command => command.Contains("acceleration=800 settle=50ms"));
    }

    [Fact]
    public void DispenseToADispenserThatIsNotInstalledCannotRun()
    {
      // Only dispenser 1 is installed, so a dispense to dispenser 2 makes initialization fail.
      Assert.False(_runner.InitializeExecution(Session(new DispenseStep(2)), false));
    }

    [Fact]
    public void RefusedCommandStopsExecuteButNotFinishExecution()
    {
      RefusingInstrument instrument = new RefusingInstrument();
      ProtocolRunner runner = new ProtocolRunner(new ExecutableStepCreator(instrument));
      Assert.True(runner.InitializeExecution(Session(new ProtocolStep(StepType.Absorbance)), false));
      // Execute stops at the refused plate in command, so no measurement is sent. FinishExecution
      // still sends every queued command, including plate out after the refused finalization, and
      // returns false.
      Assert.False(runner.Execute());
      Assert.False(runner.FinishExecution());
      Assert.DoesNotContain(instrument.Commands, command => command.StartsWith("T0 MEASURE"));
      Assert.Equal("T0 PLATE OUT", instrument.Commands.Last());
    }
    #endregion

    #region Loops and action steps
    [Fact]
    public void InstrumentWellLoopOfAShakingKineticLoopIsOneStepBetweenShakeOnAndOff()
    {
      KineticLoopStep kineticLoop = new KineticLoopStep(3, TimeSpan.FromSeconds(2), new ProtocolStep(StepType.Fluorescence), new DispenseStep(1, 2)) { BackgroundShake = true };
      // Inside the loop command the dispense carries no timer prefix, so Substring(3) drops the
      // T0; the result is interval=0ms because the protocol sets no well interval.
      Assert.Equal(new[] { "T0 SHAKE ON", "T0 WELL LOOP wells=1 interval=0ms | KINETIC readings=3 interval=2000ms | " + Dispense.Substring(3) + " reading=2 | MEASURE Fluorescence order=Plate acceleration=500 settle=0ms", "T0 SHAKE OFF" },
        ProtocolCommands(Run(Session(new WellLoopStep(1, kineticLoop)))));
    }

    /// <summary>
    /// Each loop here differs from the one-command shape: two measurements, two dispenses, an
    /// action step, or two wells with a dispense before the measurement.
    /// </summary>
    public static IEnumerable<object[]> LoopsTheInstrumentDoesNotTake()
    {
      TimeSpan second = TimeSpan.FromSeconds(1);
      yield return new object[] { new WellLoopStep(1, new KineticLoopStep(2, second, new ProtocolStep(StepType.Absorbance), new ProtocolStep(StepType.Fluorescence))) };
      yield return new object[] { new WellLoopStep(1, new KineticLoopStep(2, second, new ProtocolStep(StepType.Absorbance), new DispenseStep(1, 1), new DispenseStep(1, 2))) };
      yield return new object[] { new WellLoopStep(1, new KineticLoopStep(2, second, new ProtocolStep(StepType.Absorbance), new ActionStep("Look"))) };
      yield return new object[] { new WellLoopStep(2, new DispenseStep(1), new ProtocolStep(StepType.Absorbance)) };
    }

    [Theory]
    [MemberData(nameof(LoopsTheInstrumentDoesNotTake))]
    public void LoopsTheInstrumentDoesNotTakeRunStepByStep(WellLoopStep wellLoop)
    {
      List<string> commands = ProtocolCommands(Run(Session(wellLoop)));
      Assert.DoesNotContain(commands, command => command.Contains("WELL LOOP"));
      Assert.Contains(commands, command => command.StartsWith(Measure));
    }

    [Fact]
    public void KineticLoopRunStepByStepWaitsBeforeEachLaterReadingAndDispensesInItsReading()
    {
      KineticLoopStep kineticLoop = new KineticLoopStep(3, TimeSpan.FromSeconds(2), new ProtocolStep(StepType.Absorbance), new DispenseStep(1, 2));
      // With 3 readings 2 s apart on timer 1, reading 1 starts the timer without waiting, and
      // readings 2 and 3 wait first. The dispense follows the measurement of reading 2 only.
      Assert.Equal(new[] { "T1 TIMER start=2000ms", Measure + "1", "T1 TIMER wait start=2000ms", Measure + "2", Dispense, "T1 TIMER wait start=2000ms", Measure + "3" },
        ProtocolCommands(Run(Session(kineticLoop))));
    }

    [Fact]
    public void ActionStepSendsItsMessage()
    {
      ActionStep action = new ActionStep("Add the substrate") { TimeExpiredOrUserAction = true, Wait = TimeSpan.FromSeconds(5) };
      // The message has no timer prefix, and "log" appears because the runner asks for a run-log
      // entry by default.
      Assert.Equal(new[] { "MESSAGE \"Add the substrate\" until=time-or-user wait=5000ms log" }, ProtocolCommands(Run(Session(action))));
    }
    #endregion

    #region helper functions
    private static Session Session(params IProtocolStep[] steps)
    {
      Protocol protocol = new Protocol();
      foreach (IProtocolStep step in steps)
      {
        protocol.Steps.Add(step);
      }
      Instrument instrument = new Instrument(new InstrumentType(), true, false, new DispenserParameters(1, 5000)) { AutoPrimeSetting = true };
      return new Session { Protocol = protocol, PlateLayout = new PlateLayout(new PlateTemplate(12) { DefaultPlateAcceleration = 500 }, "A1", "A2", "B1"), Instrument = instrument };
    }

    private List<string> Run(Session session, bool leavePlateIn = false)
    {
      _instrument.Commands.Clear();
      Assert.True(_runner.InitializeExecution(session, leavePlateIn));
      Assert.True(_runner.Execute());
      Assert.True(_runner.FinishExecution());
      return _instrument.Commands;
    }

    /// <summary>
    /// The commands between the plate in and the finalization.
    /// </summary>
    private static List<string> ProtocolCommands(List<string> commands)
    {
      // Skips up to and including the plate in command, and stops before finalization.
      return commands.SkipWhile(command => !command.StartsWith("T0 PLATE IN")).Skip(1).TakeWhile(command => !command.StartsWith("T0 FINALIZE")).ToList();
    }

    private class RefusingInstrument : IInstrumentConnection
    {
      public List<string> Commands { get; } = new List<string>();

      public bool SendCommand(string command)
      {
        Commands.Add(command);
        // Refuses only the plate in and finalization commands.
        return !command.Contains("PLATE IN") && !command.Contains("FINALIZE");
      }
    }
    #endregion
  }
}
