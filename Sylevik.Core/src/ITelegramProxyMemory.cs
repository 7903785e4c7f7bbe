/*
 * Port and ProbeLeft are read-write; TelegramSeen can only be read.
 */
namespace Sylevik.Core {
    public interface ITelegramProxyMemory {
        int Port { get; set; }
        int ProbeLeft { get; set; }
        bool TelegramSeen { get; }
    }
}
