/*
 * Address, port and identity of a register found on the network. ToString joins them into one
 * display line.
 */
namespace EvvoDex.Models;

/// <summary>ККМ, найденная сканированием сети.</summary>
public sealed class FoundKkmDevice
{
    public string IpAddress { get; set; } = "";
    public int Port { get; set; }
    public string ModelName { get; set; } = "";
    public string SerialNumber { get; set; } = "";

    public override string ToString() => $"{IpAddress}:{Port} — {ModelName} / {SerialNumber}";
}
