/*
 * Immutable pair of install type and parent context, created only through Create. A context
 * without a parent is the root, which InstallPluginTask checks to decide whether to refresh assets
 * and wait for compilation.
 */
namespace Zalvenia.Teltatix.Tasks
{
  internal class TaskContext : ITaskContext
  {
    public InstallType InstallType { get; private set; }
    public ITaskContext Parent { get; private set; }
    public bool IsRoot => null == Parent;

    private TaskContext()
    {
    }

    public static ITaskContext Create(InstallType type, ITaskContext parent = null)
    {
      return new TaskContext
      {
        InstallType = type, Parent = parent,
      };
    }
  }
}
