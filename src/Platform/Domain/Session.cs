using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Platform.Domain
{
  public class Session
  {
    public Protocol Protocol { get; set; }
    public PlateLayout PlateLayout { get; set; }
    public Instrument Instrument { get; set; }
  }

  public enum MovementType { Plate, Row, Column }

  public class Protocol
  {
    public Protocol()
    {
      Steps = new List<IProtocolStep>();
    }

    public IList<IProtocolStep> Steps { get; private set; }
    /// <summary>
    /// Order of the plate movement; null keeps the runner's current order.
    /// </summary>
    public MovementType? MeasurementOrder { get; set; }
    public bool UseSettleDelay { get; set; }
    /// <summary>
    /// Time between two wells of a well loop run by the instrument.
    /// </summary>
    public TimeSpan WellInterval { get; set; }
  }

  public class PlateLayout
  {
    public PlateLayout(PlateTemplate defaultPlateTemplate, params string[] wells)
    {
      DefaultPlateTemplate = defaultPlateTemplate;
      Wells = wells.ToList();
    }

    public PlateTemplate DefaultPlateTemplate { get; private set; }
    /// <summary>
    /// The wells in use, by name ("A1", "B12").
    /// </summary>
    public IList<string> Wells { get; private set; }
  }

  public class PlateTemplate
  {
    public PlateTemplate(int columns)
    {
      Columns = columns;
      PlateAccelerations = new Dictionary<uint, UInt32>();
    }

    public int Columns { get; private set; }
    /// <summary>
    /// Plate accelerations by instrument product id.
    /// </summary>
    public IDictionary<uint, UInt32> PlateAccelerations { get; private set; }
    public UInt32 DefaultPlateAcceleration { get; set; }
    public uint SettleDelayMilliseconds { get; set; }

    /// <summary>
    /// The acceleration of the product, else the default one.
    /// </summary>
    public UInt32 GetPlateAcceleration(uint productId)
    {
      UInt32 acceleration;
      return PlateAccelerations.TryGetValue(productId, out acceleration) ? acceleration : DefaultPlateAcceleration;
    }

    public TimeSpan GetSettleDelay()
    {
      return TimeSpan.FromMilliseconds(SettleDelayMilliseconds);
    }
  }

  public class InstrumentType
  {
    public uint ProductId { get; set; }
  }

  public class Instrument
  {
    private readonly bool _incubatorInstalled;
    private readonly bool _gasControlInstalled;
    private readonly IDispenserParameters[] _dispenserParameters;

    public Instrument(InstrumentType instrumentType, bool incubatorInstalled, bool gasControlInstalled, params IDispenserParameters[] dispenserParameters)
    {
      InstrumentType = instrumentType;
      _incubatorInstalled = incubatorInstalled;
      _gasControlInstalled = gasControlInstalled;
      _dispenserParameters = dispenserParameters;
    }

    public InstrumentType InstrumentType { get; private set; }
    /// <summary>
    /// True: the dispensers are primed when the run starts.
    /// </summary>
    public bool AutoPrimeSetting { get; set; }

    public IEnumerable<IDispenserParameters> GetDispenserParameters()
    {
      return _dispenserParameters;
    }

    public bool IsIncubatorInstalled()
    {
      return _incubatorInstalled;
    }

    public bool IsGasControlInstalled()
    {
      return _gasControlInstalled;
    }
  }
}
