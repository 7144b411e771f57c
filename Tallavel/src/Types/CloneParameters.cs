/*
 * Memberless parameters object passed along Clone, CopyFrom and instance creation.
 */
using System.Diagnostics;

namespace Tallavel.Types
{
  [DebuggerStepThrough]
  public class CloneParameters : CloneableBase
  {
    public CloneParameters() { }
  }

}
