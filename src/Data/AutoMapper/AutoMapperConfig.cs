using AutoMapper;

namespace LanraTec.Data.AutoMapper
{
    /// <summary>
    /// Sets up the static mapper that the practice software contexts map their rows through. The
    /// rows are read as column-name dictionaries whose names are the model member names.
    /// </summary>
    public static class AutoMapperConfig
    {
        private static readonly object _lock = new object();
        private static bool _registered;

        public static void Register()
        {
            lock (_lock)
            {
                if (_registered)
                    return;

                // The rows map onto the models by member name, so no type map is needed.
                Mapper.Initialize(configuration => { });
                _registered = true;
            }
        }
    }
}
