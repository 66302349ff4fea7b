/*
 * Holds one adapter's details in an immutable object: the compiler requires every property to be
 * set when it is created, and none can change afterward.
 */
namespace GameLauncher.Views.Pages;

public sealed class LanAdapterOption
{
    public required string AdapterId { get; init; }
    public required string Name { get; init; }
    public required string IpAddress { get; init; }
    public required int HopMetric { get; init; }

    public required string DisplayName { get; init; }
    public required int InterfaceIndex { get; init; }
}
