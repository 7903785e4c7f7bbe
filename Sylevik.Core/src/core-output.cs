/*
 * Turns raw core process output into parsed, masked and throttled log lines, with one type per
 * stage. CoreOutputLineSplitter decodes bytes into lines, and CoreLogLine splits each line into
 * level and text. CoreDestinationMasker hides addresses, hosts, URL paths and profile folder
 * names, and CoreLogLineFilters recognizes certain message kinds by their text. CoreLogRateLimiter
 * caps lines per minute while keeping room for warnings, and CoreLogRepeatCollapser lets only a
 * few lines of each known noisy kind through per minute. Both throttles emit summary lines, and
 * neither takes a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core {
  /// <summary>
  /// State carries over between Add calls, so one splitter serves one byte stream, and Close emits
  /// whatever remains at its end.
  /// </summary>
  public sealed class CoreOutputLineSplitter {
    /// <summary>
    /// Invalid bytes become U+FFFD instead of throwing. The decoder also holds an incomplete
    /// multibyte sequence until the next Add.
    /// </summary>
    private readonly Decoder _decoder = new UTF8Encoding(false, false).GetDecoder();
    private readonly StringBuilder _pending = new StringBuilder();
    private readonly int _maxLineChars;
    private char[] _chars = new char[1024];
    public const int DefaultMaxLineChars = 16384;

    public CoreOutputLineSplitter() : this(DefaultMaxLineChars) { }

    public CoreOutputLineSplitter(int maxLineChars) {
      // Limits below 16 are raised to 16.
      _maxLineChars = maxLineChars < 16 ? 16 : maxLineChars;
    }

    public IList<string> Add(byte[] bytes, int count) {
      List<string> ready = new List<string>();
      if (bytes == null || count <= 0) return ready;
      count = Math.Min(count, bytes.Length);
      // Leaves spare slots for characters completed from bytes the decoder held over from the
      // previous call.
      if (_chars.Length < count + 4) _chars = new char[count + 4];
      int converted = _decoder.GetChars(bytes, 0, count, _chars, 0, false);
      for (int i = 0; i < converted; i++) {
        char c = _chars[i];
        if (c == '\n') { Emit(ready); continue; }
        _pending.Append(c);
        // A line that reaches the limit is emitted as a chunk without CR trimming, and the rest
        // continues as a new line. With the limit at 16, 40 characters without a newline give two
        // 16-character chunks and leave 8 pending.
        if (_pending.Length >= _maxLineChars) { ready.Add(_pending.ToString()); _pending.Clear(); }
      }
      return ready;
    }

    public IList<string> Close() {
      List<string> ready = new List<string>();
      // Flushing the decoder turns any leftover partial sequence into replacement characters. A
      // final line without a newline is emitted here.
      int converted = _decoder.GetChars(new byte[0], 0, 0, _chars, 0, true);
      for (int i = 0; i < converted; i++) _pending.Append(_chars[i]);
      if (_pending.Length > 0) Emit(ready);
      return ready;
    }

    private void Emit(List<string> ready) {
      string line = _pending.ToString();
      _pending.Clear();
      // Strips one trailing CR so CRLF output yields the same lines as LF output.
      if (line.EndsWith("\r", StringComparison.Ordinal)) line = line.Substring(0, line.Length - 1);
      ready.Add(line);
    }
  }

  public sealed class CoreLogLine {
    /// <summary>
    /// An optional leading date and time is removed before the level tag is looked for; only the
    /// first match is replaced.
    /// </summary>
    private static readonly Regex XrayStamp = new Regex(@"^\s*\d{4}/\d{2}/\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?\s*", RegexOptions.Compiled);
    private static readonly Regex XrayLevel = new Regex(@"^\[(Debug|Info|Warning|Error)\]\s*", RegexOptions.Compiled);
    private static readonly Regex Logrus = new Regex(@"^\s*time=""[^""]*""\s+level=([A-Za-z]+)\s+msg=(.*)$", RegexOptions.Compiled);

    private CoreLogLine(string level, string text, string raw, CoreLogSource source) {
      Level = level;
      Text = text;
      Raw = raw;
      Source = source;
    }

    public string Level { get; private set; }
    public string Text { get; private set; }
    public string Raw { get; private set; }
    public CoreLogSource Source { get; private set; }

    /// <summary>
    /// RAW lines had no recognized level, and they are counted as severe here.
    /// </summary>
    public bool IsWarnOrWorse {
      get {
        string level = Level;
        return level == "WARN" || level == "WARNING" || level == "ERROR" || level == "FATAL" || level == "PANIC" || level == "RAW";
      }
    }

    /// <summary>
    /// Null or blank input gives null. Tun lines are read as key=value records: time="…"
    /// level=error msg="a\tb" yields level ERROR and text containing a real tab. Other lines lose a
    /// leading timestamp and must then start with a [Debug|Info|Warning|Error] tag; without one,
    /// the level is RAW and the text is the rest of the line. Raw keeps the input with trailing
    /// whitespace removed.
    /// </summary>
    public static CoreLogLine Parse(string raw, CoreLogSource source) {
      if (raw == null) return null;
      string trimmed = raw.TrimEnd();
      if (trimmed.Trim().Length == 0) return null;
      if (source == CoreLogSource.Tun) {
        Match lg = Logrus.Match(trimmed);
        if (lg.Success)
          return new CoreLogLine(lg.Groups[1].Value.ToUpperInvariant(), LogrusValue(lg.Groups[2].Value), trimmed, source);
        return new CoreLogLine("RAW", trimmed.TrimStart(), trimmed, source);
      }
      string rest = XrayStamp.Replace(trimmed, string.Empty, 1);
      Match m = XrayLevel.Match(rest);
      if (!m.Success) return new CoreLogLine("RAW", rest.TrimStart(), trimmed, source);
      return new CoreLogLine(m.Groups[1].Value.ToUpperInvariant(), rest.Substring(m.Length), trimmed, source);
    }

    private static string LogrusValue(string value) {
      string v = value.Trim();
      if (v.Length == 0 || v[0] != '"') return v;
      StringBuilder sb = new StringBuilder(v.Length);
      for (int i = 1; i < v.Length; i++) {
        char c = v[i];
        if (c == '"') break;
        if (c != '\\' || i + 1 >= v.Length) { sb.Append(c); continue; }
        char e = v[++i];
        switch (e) {
          case 'n': sb.Append('\n'); break;
          case 't': sb.Append('\t'); break;
          case 'r': sb.Append('\r'); break;
          case '\\': sb.Append('\\'); break;
          case '"': sb.Append('"'); break;
          case 'U': case 'u': case 'x': {
            int len = e == 'x' ? 2 : (e == 'u' ? 4 : 8), cp;
            // The digit run must be followed by at least one more character, normally the closing
            // quote. A run that fails to parse or lies outside 0 to 0x10FFFF falls through to the
            // literal branch.
            if (i + len < v.Length && int.TryParse(v.Substring(i + 1, len), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp) && cp >= 0 && cp <= 0x10FFFF) {
              sb.Append(char.ConvertFromUtf32((cp >= 0xD800 && cp <= 0xDFFF) ? 0xFFFD : cp));
              i += len;
              break;
            }
            sb.Append('\\').Append(e);
            break;
          }
          default: sb.Append('\\').Append(e); break;
        }
      }
      return sb.ToString();
    }
  }

  /// <summary>
  /// Configured hosts and IPs are normalized when added, and the AlwaysKeptIps entries are kept in
  /// every instance.
  /// </summary>
  public sealed class CoreDestinationMasker {
    static readonly string[] AlwaysKeptIps = { "1.1.1.1", "8.8.8.8" };
    static readonly Regex UserProfilePath = new Regex(@"([A-Za-z]:[\\/]+Users[\\/]+)[^\\/:*?""<>|\r\n]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    static readonly Regex Ipv4 = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
    static readonly Regex Ipv6Candidate = new Regex(@"(?<![0-9A-Za-z])(?:[0-9a-fA-F]{0,4}:){2,7}[0-9a-fA-F]{0,4}(?![0-9A-Za-z])", RegexOptions.Compiled);
    static readonly Regex HostLike = new Regex(@"(?<![\p{L}\p{N}_-])[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)+(?![\p{L}\p{N}_-])", RegexOptions.Compiled);
    static readonly Regex TldLike = new Regex(@"^(?:\p{L}{2,}|xn--[a-z0-9-]+)$", RegexOptions.Compiled);
    static readonly HashSet<string> FileExtensions = new HashSet<string>(StringComparer.Ordinal) {
      "go", "dll", "exe", "sys", "json", "log", "txt", "dat", "cpp", "ps1", "yaml", "toml"
    };
    static readonly HashSet<string> GoIdentifiers = new HashSet<string>(StringComparer.Ordinal) { "ClientConn.Close" };
    static readonly HashSet<string> GoModuleHosts = new HashSet<string>(StringComparer.Ordinal) {
      "github.com", "golang.org", "google.golang.org", "gvisor.dev", "go.uber.org", "gopkg.in"
    };
    static readonly Regex UrlWithRest = new Regex(
        @"(?<scheme>(?:[A-Za-z][A-Za-z0-9+.\-]*:)?//)"
      + @"(?:(?<user>[^/?#\s\[\]@<>""]*)@)?"
      + @"(?<host>\[[0-9A-Fa-f:.%]*\]|[^/?#\s\[\]:@<>""]+)"
      + @"(?<port>:\d{1,5})?"
      + @"(?<rest>[/?#][^\s\[\]<>""]*)?",
        RegexOptions.Compiled);
    static readonly Regex OriginFormUrl = new Regex(@"(?<=URL \[)/(?!/)[^\]\s]*", RegexOptions.Compiled);
    private readonly HashSet<string> _keepHosts = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _keepIps = new HashSet<string>(StringComparer.Ordinal);

    public CoreDestinationMasker() : this(null, null) { }

    public CoreDestinationMasker(IEnumerable<string> keepHosts, IEnumerable<string> keepIps) {
      foreach (string ip in AlwaysKeptIps) _keepIps.Add(ip);
      if (keepHosts != null)
        foreach (string h in keepHosts) if (!string.IsNullOrWhiteSpace(h)) _keepHosts.Add(NormalizeHost(h));
      if (keepIps != null)
        foreach (string ip in keepIps) if (!string.IsNullOrWhiteSpace(ip)) _keepIps.Add(ip.Trim().ToLowerInvariant());
    }

    public string StripUrlPaths(string text) {
      if (string.IsNullOrEmpty(text)) return text;
      // Returns early when the text has no URL-like marker.
      if (text.IndexOf("//", StringComparison.Ordinal) < 0 && text.IndexOf("URL [/", StringComparison.Ordinal) < 0) return text;
      string masked = UrlWithRest.Replace(text, m => {
        string user = m.Groups["user"].Success ? "<user>@" : string.Empty;
        string host = m.Groups["host"].Value;
        string rest = m.Groups["rest"].Value;
        if (rest.Length > 0 && !IsKeptAuthority(host)) rest = "/<path>";
        return m.Groups["scheme"].Value + user + host + m.Groups["port"].Value + rest;
      });
      // Origin-form targets such as URL [/a/b] become URL [/<path>]. The lookbehind leaves the
      // prefix in place, and targets starting with // are excluded.
      return OriginFormUrl.Replace(masked, "/<path>");
    }

    /// <summary>
    /// A bracketed IPv6 authority is kept only if it is ::1 or listed. A host that is entirely an
    /// IPv4 address goes through KeepIp, and anything else goes through KeepHost.
    /// </summary>
    private bool IsKeptAuthority(string host) {
      if (host.StartsWith("[", StringComparison.Ordinal)) {
        string v6 = host.Trim('[', ']').ToLowerInvariant();
        return v6 == "::1" || _keepIps.Contains(v6);
      }
      Match ip = Ipv4.Match(host);
      if (ip.Success && ip.Length == host.Length) return KeepIp(host);
      return KeepHost(host);
    }
    public string Mask(string text) {
      if (string.IsNullOrEmpty(text)) return text;
      // Order matters: URL paths are removed first so their segments never reach the IP and host
      // patterns.
      string result = MaskUserProfilePath(StripUrlPaths(text));
      result = Ipv4.Replace(result, m => KeepIp(m.Value) ? m.Value : "<ip>");
      result = Ipv6Candidate.Replace(result, m => {
        string s = m.Value;
        int colons = 0;
        foreach (char c in s) if (c == ':') colons++;
        // A candidate without :: and with fewer than four colons is left alone, so a clock reading
        // such as 12:34:56 survives. A longer address, or one using ::, becomes <ip> unless it is
        // kept.
        if (s.IndexOf("::", StringComparison.Ordinal) < 0 && colons < 4) return s;
        string lower = s.ToLowerInvariant();
        return lower == "::1" || _keepIps.Contains(lower) ? s : "<ip>";
      });
      // Kept in its own variable because the match indices refer to this string, and LooksLikeHost
      // reads neighboring characters through them.
      string scanned = result;
      return HostLike.Replace(scanned, m => LooksLikeHost(scanned, m.Index, m.Index + m.Length, m.Value) ? (KeepHost(m.Value) ? m.Value : "<host>") : m.Value);
    }

    public static string MaskUserProfilePath(string text) {
      if (string.IsNullOrEmpty(text)) return text;
      // Keeps the drive and Users segments and replaces only the next folder name: C:\Users\name\x
      // becomes C:\Users\<user>\x.
      return UserProfilePath.Replace(text, m => m.Groups[1].Value + "<user>");
    }

    private bool KeepIp(string ip) {
      // Comparison is exact and ordinal, which is why listed IPs are trimmed and lower-cased when
      // added.
      return _keepIps.Contains(ip) || ip.StartsWith("127.", StringComparison.Ordinal) || ip.StartsWith(OwnTunPrefix, StringComparison.Ordinal);
    }
    const string OwnTunPrefix = "172.19.7.";

    // Хост сервиса (панель, API и хранилища), любой хост с меткой
    // названия программы и заданные хосты остаются в логе как есть.
    private bool KeepHost(string host) {
      string h = NormalizeHost(host);
      if (h == "panel-hub.example" || h.EndsWith(".panel-hub.example", StringComparison.Ordinal)) return true;
      foreach (string label in h.Split('.')) if (label == "sylevik") return true;
      // Listed hosts also keep their subdomains: keeping a.example keeps x.a.example, but not
      // xa.example.
      foreach (string keep in _keepHosts) if (h == keep || h.EndsWith("." + keep, StringComparison.Ordinal)) return true;
      return false;
    }

    private static string NormalizeHost(string host) {
      string h = host.Trim().ToLowerInvariant();
      while (h.EndsWith(".", StringComparison.Ordinal)) h = h.Substring(0, h.Length - 1);
      return h;
    }

    /// <summary>
    /// Rejects dotted words that are not hostnames. The last label must be two or more letters or a
    /// punycode label, so 1.2 and v1.2 fail. File names like main.go, listed identifiers, calls
    /// such as pkg.Func( or x.y.(, names after *, and segments after a single / are also skipped.
    /// So is a listed module host followed by / outside a URL, as in a package path.
    /// </summary>
    private static bool LooksLikeHost(string text, int start, int end, string s) {
      string tld = s.Substring(s.LastIndexOf('.') + 1).ToLowerInvariant();
      if (!TldLike.IsMatch(tld)) return false;
      if (FileExtensions.Contains(tld)) return false;
      if (GoIdentifiers.Contains(s)) return false;
      if (end < text.Length && text[end] == '(') return false;
      if (end + 1 < text.Length && text[end] == '.' && text[end + 1] == '(') return false;
      // A name right after // is a URL authority, so it is still treated as a host although it
      // follows a slash.
      bool isUrlHost = start > 1 && text[start - 1] == '/' && text[start - 2] == '/';
      if (start > 0) {
        char before = text[start - 1];
        if (before == '*') return false;
        if (before == '/' && !isUrlHost) return false;
      }
      if (!isUrlHost && end < text.Length && text[end] == '/' && GoModuleHosts.Contains(s.ToLowerInvariant()))
        return false;
      return true;
    }
  }

  /// <summary>
  /// Each predicate returns false for null or empty text.
  /// </summary>
  public static class CoreLogLineFilters {
    /// <summary>
    /// Lazily matches from a drive letter to the first .exe, so any executable path anywhere in a
    /// line counts.
    /// </summary>
    static readonly Regex ExecutablePath = new Regex(@"[A-Za-z]:[\\/][^\r\n""<>|]*?\.exe\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool IsProgramInventoryText(string text) {
      if (string.IsNullOrEmpty(text)) return false;
      return text.Contains("found process path: ")
        || text.Contains("failed to search process: ")
        || text.Contains("found package name: ")
        || text.Contains("found user: ")
        || text.Contains("found user id: ")
        || ExecutablePath.IsMatch(text);
    }

    public static bool IsSourceOnlyConnectionText(string text) {
      if (string.IsNullOrEmpty(text)) return false;
      return text.Contains("client UDP connection from ")
        || text.Contains("inbound connection from ")
        || text.Contains("inbound packet connection from ");
    }

    public static bool IsHttpProxyRequestText(string text) {
      return !string.IsNullOrEmpty(text) && text.Contains("proxy/http: request to Method [");
    }
  }

  /// <summary>
  /// Admit, HoldBack and TakeDropReport take the caller's millisecond clock value and roll the
  /// window first. Drop counts move into the pending totals only when a window closes or a report
  /// is flushed.
  /// </summary>
  public sealed class CoreLogRateLimiter {
    private int _perMinute;
    public const int WindowMs = 60 * 1000;
    private bool _windowOpen;
    private int _windowStart;
    private int _sent;
    private int _sentBelowWarn;
    private int _dropped;
    private int _heldBack;
    private int _pendingDropped;
    private int _pendingHeldBack;

    public CoreLogRateLimiter() : this(120) { }

    public CoreLogRateLimiter(int perMinute) {
      PerMinute = perMinute;
    }

    public int PerMinute {
      get { return _perMinute; }
      // Uses the same 10 to 600 range as CoreLogLevers.
      set { _perMinute = value < 10 ? 10 : (value > 600 ? 600 : value); }
    }

    /// <summary>
    /// A quarter of the budget, at least 1, is reserved for severe lines. At 120 per minute,
    /// ordinary lines stop at 90, while severe lines may bring the total to 120.
    /// </summary>
    public int Reserve {
      get { return Math.Max(1, _perMinute / 4); }
    }

    public bool Admit(int now, bool severe) {
      Roll(now);
      bool belowBudget = _sentBelowWarn < _perMinute - Reserve;
      if (_sent < _perMinute && (severe || belowBudget)) {
        _sent++;
        // Only ordinary lines count toward _sentBelowWarn, so severe lines never use up the
        // ordinary share.
        if (!severe) _sentBelowWarn++;
        return true;
      }
      _dropped++;
      return false;
    }

    /// <summary>
    /// Counts a line the caller chose not to send as both dropped and held back. It leaves the send
    /// budget untouched.
    /// </summary>
    public void HoldBack(int now) {
      Roll(now);
      _dropped++;
      _heldBack++;
    }

    /// <summary>
    /// Without flush, only drops from windows that have already closed are reported. Output looks
    /// like core_log_dropped n=7 win_s=60 backlog=2, and the backlog part appears only when
    /// held-back lines were counted.
    /// </summary>
    public string TakeDropReport(int now, bool flush) {
      Roll(now);
      if (flush) CloseWindowCounts();
      if (_pendingDropped == 0) return null;
      int n = _pendingDropped;
      int backlog = _pendingHeldBack;
      _pendingDropped = 0;
      _pendingHeldBack = 0;
      return "core_log_dropped n=" + n.ToString(CultureInfo.InvariantCulture)
        + " win_s=" + (WindowMs / 1000).ToString(CultureInfo.InvariantCulture)
        + (backlog > 0 ? " backlog=" + backlog.ToString(CultureInfo.InvariantCulture) : string.Empty);
    }

    private void CloseWindowCounts() {
      _pendingDropped += _dropped;
      _pendingHeldBack += _heldBack;
      _dropped = 0;
      _heldBack = 0;
    }

    /// <summary>
    /// The first call only opens the window. A new window starts once the clock is a full window
    /// ahead, or a full window behind, so a clock that jumps back does not freeze the budget.
    /// </summary>
    private void Roll(int now) {
      if (!_windowOpen) {
        _windowOpen = true;
        _windowStart = now;
        return;
      }
      int elapsed = now - _windowStart;
      if (elapsed > -WindowMs && elapsed < WindowMs) return;
      CloseWindowCounts();
      _sent = 0;
      _sentBelowWarn = 0;
      _windowStart = now;
    }
  }

  /// <summary>
  /// Per kind, the first KeepPerWindow lines of a 60-second window pass, and the rest are counted
  /// for a core_log_repeat report.
  /// </summary>
  public sealed class CoreLogRepeatCollapser {
    public const int WindowMs = 60 * 1000;
    public const int KeepPerWindow = 3;

    public const string KindDirectTimeout = "tun_direct_timeout";
    public const string KindDirectRefused = "tun_direct_refused";
    public const string KindDirectUnreachable = "tun_direct_unreach";
    public const string KindDirectUdpListen = "tun_direct_udp_listen";
    public const string KindUdpNatDrop = "tun_udp_nat_drop";
    public const string KindHttpWriteAborted = "http_write_aborted";
    public const string KindVlessNoDestination = "vless_no_destination";
    public const string KindHttpReadEof = "http_read_eof";

    static readonly Regex DirectDial = new Regex(
      @"^\[(?:TCP|UDP)\] dial \S+: dial (?:tcp|udp)\S* \S+: (.+)$",
      RegexOptions.CultureInvariant | RegexOptions.Compiled);
    static readonly Regex DirectUdpListen = new Regex(
      @"^\[UDP\] dial \S+: listen udp :0: ",
      RegexOptions.CultureInvariant | RegexOptions.Compiled);
    static readonly Regex UdpNatDrop = new Regex(
      @"^\[UDP\] symmetric NAT\b.*\bdrop packet",
      RegexOptions.CultureInvariant | RegexOptions.Compiled);
    static readonly Regex XrayConnectionId = new Regex(
      @"^\[\d+\]\s+", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static string XrayKindOf(string text) {
      // A leading [digits] connection id is removed first so the prefix checks see the message
      // itself.
      string body = XrayConnectionId.Replace(text, string.Empty, 1);
      if (body.StartsWith("proxy/http: failed to write response > wsasend:", StringComparison.Ordinal)) return KindHttpWriteAborted;
      if (body.IndexOf("vless/outbound: failed to find an available destination", StringComparison.Ordinal) >= 0) return KindVlessNoDestination;
      if (body.StartsWith("proxy/http: failed to read response from ", StringComparison.Ordinal)
          && body.IndexOf("unexpected EOF", StringComparison.Ordinal) >= 0) return KindHttpReadEof;
      return null;
    }

    /// <summary>
    /// Non-Tun lines without a parsed level give null. Tun lines are checked against the listen and
    /// NAT patterns before the dial pattern. A dial error tail that ends in i/o timeout, mentions
    /// refused or mentions unreachable picks the kind; other dial errors and unmatched lines give
    /// null.
    /// </summary>
    public static string KindOf(CoreLogLine line) {
      if (line == null || string.IsNullOrEmpty(line.Text)) return null;
      if (line.Source != CoreLogSource.Tun) return line.Level == "RAW" ? null : XrayKindOf(line.Text);
      if (DirectUdpListen.IsMatch(line.Text)) return KindDirectUdpListen;
      if (UdpNatDrop.IsMatch(line.Text)) return KindUdpNatDrop;
      Match m = DirectDial.Match(line.Text);
      if (!m.Success) return null;
      string tail = m.Groups[1].Value;
      if (tail.EndsWith("i/o timeout", StringComparison.Ordinal)) return KindDirectTimeout;
      if (tail.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0
          || tail.IndexOf("connection refused", StringComparison.OrdinalIgnoreCase) >= 0) return KindDirectRefused;
      if (tail.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0) return KindDirectUnreachable;
      return null;
    }

    /// <summary>
    /// Open is false between windows, and Start is set by the first line admitted after that.
    /// </summary>
    private sealed class Window {
      public bool Open;
      public int Start;
      public int Passed;
      public int Collapsed;
    }

    private readonly Dictionary<string, Window> _windows = new Dictionary<string, Window>(StringComparer.Ordinal);
    private readonly List<string> _pending = new List<string>();

    /// <summary>
    /// A null kind always passes. A fourth line of one kind within 60 seconds of the window start
    /// is collapsed. A line arriving 60 seconds or more after the start closes the old window,
    /// queues its report and opens a new window at this time.
    /// </summary>
    public bool Admit(string kind, int now) {
      if (kind == null) return true;
      Window w;
      if (!_windows.TryGetValue(kind, out w)) { w = new Window(); _windows[kind] = w; }
      Roll(kind, w, now, false);
      if (!w.Open) { w.Open = true; w.Start = now; }
      if (w.Passed < KeepPerWindow) { w.Passed++; return true; }
      w.Collapsed++;
      return false;
    }

    /// <summary>
    /// Rolls every kind and closes all open windows when flush is set. Queued reports are returned
    /// in the order they were queued.
    /// </summary>
    public IList<string> TakeReports(int now, bool flush) {
      foreach (KeyValuePair<string, Window> e in _windows) Roll(e.Key, e.Value, now, flush);
      List<string> reports = new List<string>(_pending);
      _pending.Clear();
      return reports;
    }

    private void Roll(string kind, Window w, int now, bool force) {
      if (!w.Open) return;
      int elapsed = now - w.Start;
      if (!force && elapsed > -WindowMs && elapsed < WindowMs) return;
      // A window with nothing collapsed closes silently. Otherwise the report reads like
      // core_log_repeat kind=tun_direct_timeout more=5 win_s=60.
      if (w.Collapsed > 0)
        _pending.Add("core_log_repeat kind=" + kind
          + " more=" + w.Collapsed.ToString(CultureInfo.InvariantCulture)
          + " win_s=" + (WindowMs / 1000).ToString(CultureInfo.InvariantCulture));
      w.Open = false;
      w.Passed = 0;
      w.Collapsed = 0;
    }
  }
}
