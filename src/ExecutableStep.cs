/*
 * Pairs one command string with the connection that carries it; Execute sends the command anew on
 * each call and returns the connection's answer, where false means the instrument refused it.
 */
using Brimerel.MIP.Platform.ExecutionEngine;
using Brimerel.MIP.Reader.ExecutionEngine;

namespace Brimerel.MIP.Reader.VarioskanFlash.ExecutionEngine
{
  /// <summary>
  /// A step that sends one command to the instrument.
  /// </summary>
  public class ExecutableStep : IExecutableStep
  {
    private readonly IInstrumentConnection _connection;

    public ExecutableStep(IInstrumentConnection connection, string command)
    {
      _connection = connection;
      Command = command;
    }

    public string Command { get; private set; }

    public bool Execute()
    {
      return _connection.SendCommand(Command);
    }
  }
}
