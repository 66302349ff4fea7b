using GameLauncher.ApiClient;

namespace GameLauncher.Modules.Admin.Signing;

/// <summary>Signataire qui tient une ressource (clé ouverte dans la puce) à libérer après usage.</summary>
public interface IDisposableAdminSigner : IAdminSigner, IDisposable
{
}
