/*
 * Builds a sample session, a 12-column plate with wells A1, A2 and B1, an instrument with an
 * incubator and one auto-primed dispenser, and a protocol of plain, loop and action steps. It then
 * runs the session through a connection that prints each command, and the exit code is 1 only when
 * initialization refuses the session.
 */
using System;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.ExecutionEngine;
using Brimerel.MIP.Reader.VarioskanFlash.ExecutionEngine;

PlateTemplate template = new PlateTemplate(12) { DefaultPlateAcceleration = 500, SettleDelayMilliseconds = 50 };
Instrument instrument = new Instrument(new InstrumentType(), true, false, new DispenserParameters(1, 5000)) { AutoPrimeSetting = true };
Protocol protocol = new Protocol { UseSettleDelay = true };
protocol.Steps.Add(new ProtocolStep(StepType.Absorbance));
protocol.Steps.Add(new WellLoopStep(1, new KineticLoopStep(3, TimeSpan.FromSeconds(2), new ProtocolStep(StepType.Fluorescence), new DispenseStep(1, 2))));
protocol.Steps.Add(new ActionStep("Add the substrate") { UserAction = true, Wait = TimeSpan.FromSeconds(30) });
// The tests show that a loop of this shape runs step by step rather than as one instrument
// command.
protocol.Steps.Add(new WellLoopStep(2, new DispenseStep(1), new ProtocolStep(StepType.Luminescence)));
Session session = new Session { Protocol = protocol, PlateLayout = new PlateLayout(template, "A1", "A2", "B1"), Instrument = instrument };

ProtocolRunner runner = new ProtocolRunner(new ExecutableStepCreator(new InstrumentStandIn()));
if (!runner.InitializeExecution(session, false, 12.5m))
{
  Console.WriteLine("The protocol cannot run on this instrument.");
  return 1;
}
runner.Execute();
runner.FinishExecution();
return 0;
