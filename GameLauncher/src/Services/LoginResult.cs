using System.Collections.Generic;

namespace GameLauncher.Services;

/// <summary>
/// 登录结果。Status 为服务器返回的状态，或 network_error / timeout / server_error（连接失败、超时、失败应答不带 status）。
/// </summary>
public class LoginResult
{
    public string Status { get; set; } = string.Empty;
    public int? Remaining { get; set; }
    public List<string> MachineSerials { get; set; } = new();
    public List<string> CardAccessCodes { get; set; } = new();
}
