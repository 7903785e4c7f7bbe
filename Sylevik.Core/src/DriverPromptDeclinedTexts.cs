/*
 * Russian user texts for when the Windows prompt to install the network adapter was cancelled: a
 * headline, the reason, the steps to retry, and a short form for use inside other sentences.
 */
namespace Sylevik.Core {
    public static class DriverPromptDeclinedTexts {
        public const string Headline = "Windows спросила разрешение — установку отменили";
        public const string Why = "Чтобы включить «Весь трафик», Windows спрашивает разрешение установить сетевой адаптер Sylevik. В прошлый раз установку отменили.";
        public const string Action = "Нажмите «Проверить ещё раз» и в окне «Безопасность Windows» выберите «Установить». Можно отметить «Всегда доверять программному обеспечению WireGuard LLC» — тогда Windows больше не спросит.";
        public const string Short = "установку сетевого адаптера отменили";
    }
}
