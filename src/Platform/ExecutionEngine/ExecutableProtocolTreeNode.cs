using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ExecutionEngine
{
  public interface IExecutableStep
  {
    /// <summary>
    /// Executes the step; false: the step failed.
    /// </summary>
    bool Execute();
  }

  /// <summary>
  /// A protocol step with a node for each of its inner steps.
  /// </summary>
  public class ExecutableProtocolTreeNode
  {
    public ExecutableProtocolTreeNode(IProtocolStep step)
    {
      Step = step;
      Children = step.Steps.Select(child => new ExecutableProtocolTreeNode(child)).ToList();
    }

    public IProtocolStep Step { get; private set; }
    public IList<ExecutableProtocolTreeNode> Children { get; private set; }
  }
}
