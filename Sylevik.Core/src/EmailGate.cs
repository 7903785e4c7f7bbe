/*
 * Enums for what to do about email before payment, and the gate state.
 */
namespace Sylevik.Core {
    public enum EmailBeforePay {
        Skip,
        Defer,
        Ask,
        CheckTyped
    }
    public enum EmailGateState {
        Deferred,
        Required
    }
}
