/*
 * Only stores what LoadFromCache is given; nothing here reads the network, and each call
 * overwrites all three values, nulls included.
 */
namespace EvvoDex.Services;

/// <summary>Сетевые данные ПК, сохранённые в настройках с прошлого запуска.</summary>
public sealed class NetworkInfoService
{
    public string? ExternalIp { get; private set; }
    public string? InternalIp { get; private set; }
    public string? MacAddress { get; private set; }

    public void LoadFromCache(string? externalIp, string? internalIp, string? mac)
    {
        ExternalIp = externalIp;
        InternalIp = internalIp;
        MacAddress = mac;
    }
}
