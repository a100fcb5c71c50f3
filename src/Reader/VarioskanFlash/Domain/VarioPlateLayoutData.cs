using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.ExecutionEngine;

namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
  public class VarioPlateLayoutData : LayoutData
  {
    /// <summary>
    /// Numbers the wells of the layout row by row from 1: "A1", "A2", "B1" on 12 columns are 1, 2, 13.
    /// </summary>
    public void InitializeLayoutData(PlateLayout layout)
    {
      int columns = layout.DefaultPlateTemplate.Columns;
      Wells = layout.Wells.Select(well => (well[0] - 'A') * columns + int.Parse(well.Substring(1))).ToList();
    }
  }
}
