// Replacement for Jotunn's LocalizationManager: hands out a plugin's CustomLocalization.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization { }
}
