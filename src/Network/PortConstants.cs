/*
 * Fixed UDP and TCP port numbers and a discovery marker string; the audio classes here use
 * AudioTcp.
 */
namespace UzakDestek.Client.Network;

/// <summary>
/// Protokol v2 portlari.
/// </summary>
public static class PortConstants
{
    public const int DiscoveryUdp = 45931;
    public const int SessionTcp = 45932;
    public const int AudioTcp = 45933;
    public const int VideoTcp = 45934;
    public const int TransferTcp = 45935;
    public const string DiscoveryMagic = "PINGDESK_V2";
}
