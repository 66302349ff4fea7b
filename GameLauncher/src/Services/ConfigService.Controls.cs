using GameLauncher.Models;

namespace GameLauncher.Services
{
    public partial class ConfigService
    {
    }
}
