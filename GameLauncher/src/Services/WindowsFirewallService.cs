/*
 * Reads and sets the Windows Firewall by creating the FwPolicy2 COM object and calling its
 * FirewallEnabled property through reflection. Both methods use one rule: the firewall counts as
 * on when any of the three profiles is enabled. Reading runs on the thread pool. Setting writes
 * the same value to every profile and reports failure as false.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace GameLauncher.Services;

/// <summary>
/// 通过 COM 对象 HNetCfg.FwPolicy2 读取和设置 Windows 防火墙（域、专用、公用三个配置文件）。
/// 设置需要管理员权限。
/// </summary>
public class WindowsFirewallService
{
    private const int ProfileDomain = 1;
    private const int ProfilePrivate = 2;
    private const int ProfilePublic = 4;
    /// <summary>
    /// Each value is passed as the index argument of the FirewallEnabled property.
    /// </summary>
    private static readonly int[] Profiles = { ProfileDomain, ProfilePrivate, ProfilePublic };

    /// <summary>任一配置文件启用防火墙即为开启。</summary>
    public Task<bool> GetFirewallStatusAsync()
    {
        return Task.Run(() =>
        {
            var policy = CreatePolicy();
            foreach (var profile in Profiles)
            {
                // Anything other than a boxed true, including null, counts as disabled.
                var enabled = policy.GetType().InvokeMember("FirewallEnabled", BindingFlags.GetProperty, null, policy, new object[] { profile });
                if (enabled is true)
                    return true;
            }
            return false;
        });
    }

    /// <summary>对三个配置文件设置同一状态；已是该状态（按 GetFirewallStatusAsync 的判断）时不写入，直接成功；失败（如没有管理员权限）返回 false。</summary>
    public bool SetFirewallStatus(bool enabled)
    {
        try
        {
            var policy = CreatePolicy();
            // Applies the any-enabled rule. Example: domain on, private off, enabled = true gives
            // true == true, so it returns without writing and private stays off.
            if (Profiles.Any(profile => policy.GetType().InvokeMember("FirewallEnabled", BindingFlags.GetProperty, null, policy, new object[] { profile }) is true) == enabled)
                return true;
            foreach (var profile in Profiles)
                policy.GetType().InvokeMember("FirewallEnabled", BindingFlags.SetProperty, null, policy, new object[] { profile, enabled });
            return true;
        }
        catch (Exception ex) when (ex is TargetInvocationException or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Only these four exception types become false; any other exception propagates to the
            // caller.
            return false;
        }
    }

    private static object CreatePolicy()
    {
        // A missing ProgID becomes PlatformNotSupportedException. SetFirewallStatus turns that
        // into false, while the read task faults.
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
                   ?? throw new PlatformNotSupportedException("HNetCfg.FwPolicy2");
        return Activator.CreateInstance(type) ?? throw new PlatformNotSupportedException("HNetCfg.FwPolicy2");
    }
}
