/*
 * Describes dispensing: each installed dispenser's number and syringe size, and dispense steps
 * that name a dispenser by number along with a speed, tip priming and the kinetic reading they run
 * in. It also holds the test for which step types take a measurement.
 */
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Domain
{
  public enum DispensingSpeedSelection { Low, Medium, High }

  public interface IDispenserParameters
  {
    uint Dispenser { get; }
    uint SyringeSize { get; }
  }

  public class DispenserParameters : IDispenserParameters
  {
    public DispenserParameters(uint dispenser, uint syringeSize)
    {
      Dispenser = dispenser;
      SyringeSize = syringeSize;
    }

    public uint Dispenser { get; private set; }
    public uint SyringeSize { get; private set; }
  }

  public class DispenseStep : ProtocolStep
  {
    /// <summary>
    /// The reading defaults to 1, so inside a kinetic loop a dispense given no reading runs only in
    /// the first reading.
    /// </summary>
    public DispenseStep(int dispenser, int measurementIteration = 1) : base(StepType.Dispense)
    {
      Dispenser = dispenser;
      MeasurementIteration = measurementIteration;
    }

    public int Dispenser { get; private set; }
    /// <summary>
    /// The kinetic reading, from 1, in which it dispenses.
    /// </summary>
    public int MeasurementIteration { get; private set; }
    public bool PrimeTip { get; set; }
    public DispensingSpeedSelection SelectedSpeed { get; set; }
  }

  public static class StepTypeExtensions
  {
    public static bool IsMeasurementStepType(this StepType type)
    {
      return type == StepType.Absorbance || type == StepType.Fluorescence || type == StepType.Luminescence;
    }
  }
}
