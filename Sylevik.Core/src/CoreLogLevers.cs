/*
 * Keeps the log mode and per-minute rate for the whole process behind one lock, and parses
 * incoming values for both. It also persists them as a short "mode rate" string, where null stands
 * for the default pair.
 */
using System;
using System.Globalization;

namespace Sylevik.Core {
  public static class CoreLogLevers {
    static readonly object Sync = new object();
    static CoreLogMode _mode = CoreLogMode.Redacted;
    static int _rate = RateDefault;
    static readonly CoreLogMode[] AllModes = { CoreLogMode.Full, CoreLogMode.Redacted, CoreLogMode.Stats, CoreLogMode.Off };
    public const CoreLogMode DefaultMode = CoreLogMode.Redacted;
    public const int RateDefault = 120;
    public const int RateMin = 10;
    public const int RateMax = 600;
    public static CoreLogMode Mode { get { lock (Sync) return _mode; } }
    public static int RatePerMinute { get { lock (Sync) return _rate; } }
    public static string WireName(CoreLogMode mode) {
      switch (mode) {
        case CoreLogMode.Full: return "full";
        case CoreLogMode.Stats: return "stats";
        case CoreLogMode.Off: return "off";
        // Redacted and any value outside the four named modes share the "redacted" name, so
        // ParseMode reads it back as Redacted.
        default: return "redacted";
      }
    }
    /// <summary>
    /// Only a string exactly equal to a wire name matches, and the match is case-sensitive, so
    /// "Full" or a non-string gives null.
    /// </summary>
    public static CoreLogMode? ParseMode(object raw) {
      string s = raw as string;
      if (s == null) return null;
      foreach (CoreLogMode m in AllModes)
        if (string.Equals(WireName(m), s, StringComparison.Ordinal)) return m;
      return null;
    }
    public static int? ParseRate(object raw) {
      double v;
      if (raw is double) v = (double)raw;
      else if (raw is int) v = (int)raw;
      else if (raw is long) v = (long)raw;
      else return null;
      // Clamping happens before truncation: 9.5 gives 10, 600.5 gives 600 and 250.7 gives 250. A
      // boxed string or float gives null.
      if (double.IsNaN(v) || double.IsInfinity(v)) return null;
      if (v < RateMin) return RateMin;
      if (v > RateMax) return RateMax;
      return (int)Math.Truncate(v);
    }
    static int ClampRate(int value) {
      if (value < RateMin) return RateMin;
      if (value > RateMax) return RateMax;
      return value;
    }
    public static string XrayLogLevelFor(CoreLogMode mode) {
      return mode == CoreLogMode.Full || mode == CoreLogMode.Redacted ? "info" : "warning";
    }
    public static string XrayLogLevel() { return XrayLogLevelFor(Mode); }
    public static bool SendsStats(CoreLogMode mode) { return mode != CoreLogMode.Off; }
    /// <summary>
    /// A null argument keeps the current value. For example, Apply(null, 5) while the rate is
    /// already 10 clamps to 10, finds no change and returns null, so only real changes produce a
    /// line.
    /// </summary>
    public static string Apply(CoreLogMode? mode, int? rate) {
      lock (Sync) {
        CoreLogMode next = mode ?? _mode;
        int nextRate = rate.HasValue ? ClampRate(rate.Value) : _rate;
        if (next == _mode && nextRate == _rate) return null;
        _mode = next;
        _rate = nextRate;
        return ChangeLine(next, nextRate);
      }
    }
    public static string ChangeLine(CoreLogMode mode, int rate) {
      return "core_log mode=" + WireName(mode) + " rate=" + rate.ToString(CultureInfo.InvariantCulture) + " level_next_start=" + XrayLogLevelFor(mode);
    }
    /// <summary>
    /// Full at 300 gives "full 300".
    /// </summary>
    public static string Stored() {
      lock (Sync) {
        if (_mode == CoreLogMode.Redacted && _rate == RateDefault) return null;
        return WireName(_mode) + " " + _rate.ToString(CultureInfo.InvariantCulture);
      }
    }
    /// <summary>
    /// Each part falls back to its default on its own. "bogus 50" restores Redacted at 50, "full"
    /// alone keeps the default rate, and null or empty acts like Reset. The rate is read from the
    /// last space-separated part and clamped.
    /// </summary>
    public static void Restore(string stored) {
      CoreLogMode? mode = null;
      int? rate = null;
      if (!string.IsNullOrEmpty(stored)) {
        string[] parts = stored.Trim().Split(' ');
        mode = ParseMode(parts[0]);
        int storedRate;
        if (parts.Length > 1 && int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out storedRate))
          rate = ClampRate(storedRate);
      }
      lock (Sync) {
        _mode = mode ?? CoreLogMode.Redacted;
        _rate = rate ?? RateDefault;
      }
    }
    public static void Reset() {
      lock (Sync) {
        _mode = CoreLogMode.Redacted;
        _rate = RateDefault;
      }
    }
  }
}
