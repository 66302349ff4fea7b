using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace GameLauncher.Services;

/// <summary>
/// 列出可用的 IPv4 局域网网卡（按接口跃点数从小到大），并把选中的网卡设为首选（跃点数最小）。
/// 跃点数通过 netsh interface ipv4 读写，设置需要管理员权限。
/// </summary>
public class LanNetworkService
{
    /// <summary>首选网卡使用的接口跃点数。</summary>
    private const int PreferredMetric = 1;

    public sealed class LanAdapterInfo
    {
        public required string AdapterId { get; init; }
        /// <summary>系统显示的网卡名称（随系统语言）。</summary>
        public required string Name { get; init; }
        public required string IpAddress { get; init; }
        public required int HopMetric { get; init; }
        public required int InterfaceIndex { get; init; }
    }

    public IReadOnlyList<LanAdapterInfo> GetUsableLanAdapters()
    {
        var metrics = ReadInterfaceMetrics();
        var result = new List<LanAdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
                || !nic.Supports(NetworkInterfaceComponent.IPv4))
                continue;

            var properties = nic.GetIPProperties();
            var address = properties.UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address == null)
                continue;

            var index = properties.GetIPv4Properties()?.Index ?? 0;
            result.Add(new LanAdapterInfo
            {
                AdapterId = nic.Id,
                Name = nic.Name,
                IpAddress = address.Address.ToString(),
                HopMetric = metrics.TryGetValue(index, out var metric) ? metric : int.MaxValue,
                InterfaceIndex = index
            });
        }

        return result.OrderBy(a => a.HopMetric).ThenBy(a => a.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// 把该接口的跃点数设为 1，其它跃点数不大于 1 的网卡改为 2。已经是唯一最小跃点数时不做改动。
    /// 返回是否修改了设置。
    /// </summary>
    public bool TryApplyPreferredAdapter(int interfaceIndex)
    {
        var adapters = GetUsableLanAdapters();
        var target = adapters.FirstOrDefault(a => a.InterfaceIndex == interfaceIndex);
        if (target == null)
            return false;

        var others = adapters.Where(a => a.InterfaceIndex != interfaceIndex).ToList();
        if (others.All(a => a.HopMetric > target.HopMetric))
            return false;

        if (!SetInterfaceMetric(interfaceIndex, PreferredMetric))
            return false;

        foreach (var other in others.Where(a => a.HopMetric <= PreferredMetric))
            SetInterfaceMetric(other.InterfaceIndex, PreferredMetric + 1);
        return true;
    }

    /// <summary>解析 "netsh interface ipv4 show interfaces"（Idx Met MTU State Name）得到 接口索引 → 跃点数。</summary>
    private static Dictionary<int, int> ReadInterfaceMetrics()
    {
        var metrics = new Dictionary<int, int>();
        var output = RunNetsh("interface ipv4 show interfaces", out _);
        if (output == null)
            return metrics;

        foreach (Match m in Regex.Matches(output, @"^\s*(\d+)\s+(\d+)\s+\d+\s", RegexOptions.Multiline))
            metrics[int.Parse(m.Groups[1].Value)] = int.Parse(m.Groups[2].Value);
        return metrics;
    }

    private static bool SetInterfaceMetric(int interfaceIndex, int metric)
    {
        RunNetsh($"interface ipv4 set interface {interfaceIndex} metric={metric}", out var exitCode);
        return exitCode == 0;
    }

    private static string? RunNetsh(string arguments, out int exitCode)
    {
        exitCode = -1;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (process == null)
                return null;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }
}
