/*
 * Constant connection settings for one central server: a default host and port, secure WebSocket
 * and HTTPS addresses, and a registration key.
 */
namespace PriroTro;

public static class Constants
{
    public const string MERKEZ_VARSAYILAN_ADRES = "api.central.example:1453";
    public const string MERKEZ_WS  = "wss://api.central.example:1453/ws/agent";
    public const string MERKEZ_HTTP = "https://api.central.example:1453";
    public const string KAYIT_KEY   = "YOUR_REGISTRATION_KEY";
}
