namespace Zalvenia.Teltatix.Manager
{
    public class CoreApiManager : IAPIManager
    {
        public string GetAPI(string api)
        {
            // Forwards to SyroTia.GetAPI without change.
            return SyroTia.GetAPI(api);
        }
    }
}
