/*
 * Base for plugin tasks: Run starts the work with a context, Update is polled afterwards, and Stop
 * cancels. Update and Stop do nothing unless overridden.
 */
namespace Zalvenia.Teltatix.Tasks
{
  /// <summary>
  /// 任务的主体分成两个，下载任务 + 安装任务
  /// </summary>
  internal abstract class PluginTask
  {
    public abstract void Run(ITaskContext ctx);

    public virtual void Stop()
    {
    }

    public virtual void Update()
    {
    }
  }
}
