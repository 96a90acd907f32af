/*
 * Checks the addresses the Melrivan server hands out before the program follows them.
 */
namespace Melrivan.Core;

public static class SafeLinks
{
    /// <summary>
    /// A speech websocket: wss on Soniox's real-time host, or ws/wss on this machine.
    /// </summary>
    public static bool IsSpeechSocket(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.IsLoopback) return uri.Scheme is "ws" or "wss";
        return uri.Scheme == "wss" && uri.Host.Equals("stt-rt.soniox.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An https link on product.example or one of its subdomains.</summary>
    public static bool IsCheckoutLink(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https"
           && (uri.Host.Equals("product.example", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".product.example", StringComparison.OrdinalIgnoreCase));
}
