// Stand-in for the Intel.Composite library, which cannot be had here: only the configuration
// section type that MfConfigurationManager loads and the host's .config file declares.
using System.Configuration;

namespace Intel.Composite.Modularity
{
    public class ModulesConfigurationSection : ConfigurationSection
    {
    }
}
