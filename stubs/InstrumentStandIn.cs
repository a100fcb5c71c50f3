// Stand-in for the plate reader, a device that no machine here has: it accepts every command,
// keeps it and writes it to the console.
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Reader.ExecutionEngine
{
  public class InstrumentStandIn : IInstrumentConnection
  {
    public List<string> Commands { get; } = new List<string>();

    public bool SendCommand(string command)
    {
      Commands.Add(command);
      Console.WriteLine("> " + command);
      return true;
    }
  }
}
