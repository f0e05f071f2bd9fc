/*
 * Provides leveled, per-subsystem debug logging to the Crestron console and an optional in-memory
 * rolling trace. All filter and output settings are static, so every Debug instance shares them;
 * an instance only adds its own subsystem name and line prefix. A message goes msg → _wanted
 * (level and subsystem filter) → _log (prefix, level tag, truncation) → _plog (console and/or ring
 * buffer). Subsystem levels come from a comma-separated pattern list parsed by
 * _processSubSystemPatterns and cached per name in _subsystems. ConsoleCommand maps console
 * arguments onto the static setters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Janus.ProjectInfo;
using Janus.Utils;

namespace Janus.Debug
{
    public class Debug
    {
        #region private data

        /// <summary>
        /// A compiled subsystem pattern paired with the level it grants: -2 turns the subsystem
        /// off, -1 uses the global level, and 0 or more is an explicit maximum level.
        /// </summary>
        private struct SubsysMatch
        {
            public Regex match;
            public int value;
            public SubsysMatch(string m, int v) { match = new Regex(m); value = v; }
        }        

        /// <summary>
        /// Delegate for users specific action for custom logging
        /// Set by the user
        /// </summary>
        private static Action<string> _CustomLogger = null;
        /// <summary>
        /// An instance property over a static field, so setting it through any instance replaces
        /// the logger for all instances; ConsoleOut calls it before printing to the console.
        /// </summary>
        public Action<string> CustomLogger { get { return _CustomLogger; } set { _CustomLogger = value; } }

        private string _prefix;
        private string _subsystem;

        /// <summary>
        /// Default truncation length for a formatted message; reset to DEFAULT_MAX_DEBUG_LENGTH
        /// whenever the pattern list is reprocessed, and changed only by a "max_debug=" entry.
        /// </summary>
        private static uint _MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;
        
        private static bool _debugPrint = false;
        /// <summary>
        /// Gate checked first in _wanted and binary; setPrint and setRollingTrace recompute it so
        /// that nothing is formatted when neither output is active.
        /// </summary>
        private static bool _anyDebugWanted = false; // _debugPrint || _rollingTrace;
        /// <summary>
        /// The last pattern string applied, kept for the status display and for re-parsing from
        /// ConsoleCommand.
        /// </summary>
        private static string _debugSubSystems = "*";
        private static bool _showCat = false;
        private static uint _debugLevel = LEVEL_ERROR;

        /// <summary>
        /// Patterns are checked in list order, and the last one that matches decides a subsystem's
        /// level.
        /// </summary>
        private static List<SubsysMatch> _subsystemPatterns = new List<SubsysMatch>();
        /// <summary>
        /// Cache from full subsystem name to its resolved pattern value, filled on first use by
        /// _wanted and rebuilt for every known name when the patterns change.
        /// </summary>
        private static Dictionary<string, int> _subsystems = new Dictionary<string, int>();
        
        // ROLLING TRACING
        private static uint _rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;
        /// <summary>
        /// Ring of blocks, each up to ROLLING_TRACE_BLOCK_SIZE lines; null while rolling trace is
        /// off.
        /// </summary>
        private static List<string>[] _rollingTrace = null;
        /// <summary>
        /// Index of the block currently being written; uint.MaxValue marks rolling trace as off,
        /// which dumpRollingTrace checks before touching the array.
        /// </summary>
        private static uint _rtIndex = uint.MaxValue;

        /// <summary>
        /// Matches any character outside printable ASCII (space through tilde); SafeString uses it
        /// to decide whether to hex-dump a string.
        /// </summary>
        private static readonly Regex BAD_STR_RE = new Regex("[^ -~]");

        /// <summary>
        /// Splits a pattern list on commas, yielding each non-empty entry.
        /// </summary>
        private static readonly Regex MATCH_SUBSYSTEMS = new Regex("[^,]+");
        /// <summary>
        /// Splits one entry into name, separator (":", "=" or none) and value; for "show_cat=1" the
        /// groups are "show_cat", "=" and "1".
        /// </summary>
        private static readonly Regex MATCH_SUBSYSTEM = new Regex("^([^:=]*)([:=]?)(.*)");

        #endregion

        #region public members
        public const uint LEVEL_ERROR = 0;    //[0]
        public const uint LEVEL_WARNING = 1;  //[1]
        public const uint LEVEL_INFO = 2;     //[2]
        public const uint LEVEL_DEBUG = 3;    //[3]
        public const uint LEVEL_VERBOSE = 4;  //[4] (messages at this level may be discarded from logs)
        /// <summary>
        /// Upper bound used to clamp levels in msg and to validate "debug level" input; also the
        /// last index of LEVEL_STR.
        /// </summary>
        public const uint LEVEL_MAX = 4;
        private const uint DEFAULT_MAX_DEBUG_LENGTH = 10000;
        private const uint ROLLING_TRACE_BLOCK_SIZE = 1000;
        private const uint DEFAULT_ROLLING_TRACE_BLOCKS = 50;
        
        /// <summary>
        /// One-letter tag per level, indexed directly by level, which is why msg clamps the level
        /// to LEVEL_MAX first.
        /// </summary>
        private readonly string[] LEVEL_STR = new string[] { "E ", "W ", "I ", "D ", "V " };
        
        /// <summary>
        /// Shared instance with an empty subsystem, used by ConsoleCommand for its own trace line.
        /// </summary>
        public static readonly Debug DBG = new Debug();

        public bool Enabled { get { return _debugPrint; } }
        public uint Level { get { return _debugLevel; } }

        /// <summary>
        /// Applies the default pattern "*" so every subsystem starts at the global level rather
        /// than off.
        /// </summary>
        static Debug()
        {
            _processSubSystemPatterns(_debugSubSystems);
        }

        public Debug()
        {
            _prefix = "";
            _subsystem = "";
        }

        public Debug(string subsystem)
        {
            _prefix = "";
            _subsystem = subsystem;
        }

        public Debug(object traceObject) : this(traceObject, false)
        {

        }

        /// <summary>
        /// Uses the object's full type name as the subsystem and, when requested, prefixes each
        /// line with the type name and hash code in eight hex digits so that separate instances can
        /// be told apart.
        /// </summary>
        public Debug(object traceObject, bool showObjectId)
        {
            if (showObjectId)
            {
                _prefix = traceObject.GetType().Name + "#" + traceObject.GetHashCode().ToString("X8") + ": ";
            }
            else
            {
                _prefix = "";
            }
            _subsystem = traceObject.GetType().FullName;
        }

        /// <summary>
        /// Sends an already formatted line to every active output; id is the timestamp that _log
        /// prepends. When the current block reaches 1000 lines the index advances and wraps, and
        /// the next block is replaced with an empty list, dropping its oldest lines; with the
        /// default 50 blocks the ring holds up to 50,000 lines.
        /// </summary>
        private static void _plog(string msgText, string id)
        {
            if (id == null)
                id = "";
            
            if (_debugPrint)
            {
                ConsoleOut(id + msgText);
            }

            if (_rollingTrace != null)
            {
                _rollingTrace[_rtIndex].Add(id + msgText);

                if (_rollingTrace[_rtIndex].Count >= ROLLING_TRACE_BLOCK_SIZE)
                {
                    _rtIndex++;
                    if (_rtIndex >= _rollingTrace.Length)
                    {
                        _rtIndex = 0;
                    }
                    _rollingTrace[_rtIndex] = new List<string>();
                }
            }
        }

        private void _log(string msgText, string subsystem, uint level, uint maxDebugLen)
        {
            DateTime now = DateTime.Now;

            // The timestamp is added after truncation, so it never counts toward the length limit.
            string tStamp = now.ToString() + " ";
            msgText = _prefix + (_showCat ? subsystem + "!" : "") + LEVEL_STR[level] + msgText;

            if (maxDebugLen == UInt32.MaxValue)
                maxDebugLen = _MAX_DEBUG_LENGTH;

            if (maxDebugLen > 0 && msgText.Length > maxDebugLen)
            {
                msgText = msgText.Substring(0, (int)maxDebugLen) + ".....";
            }
            
            _plog(msgText, tStamp);
        }

        /// <summary>
        /// Blocks that have not been written since rolling trace was turned on are still null and
        /// are skipped.
        /// </summary>
        private static void _dumpRollingTraceBlock(uint i, Regex filter)
        {
            if (_rollingTrace[i] != null)
            {
                foreach (string line in _rollingTrace[i])
                {
                    if (filter == null || filter.IsMatch(line))
                    {
                        ConsoleOut(line);
                    }
                }
            }
        }

        /// <summary>
        /// Prints blocks oldest first: those after the current index (the older, already wrapped
        /// part of the ring) and then 0 through the current block. With 50 blocks and _rtIndex 3,
        /// the order is 4..49 and then 0..3.
        /// </summary>
        public static void dumpRollingTrace(Regex filter)
        {
            if (_rtIndex == UInt32.MaxValue)
                return; // no rolling trace.

            for (uint i = _rtIndex + 1; i < _rollingTrace.Length; i++)
            {
                _dumpRollingTraceBlock(i, filter);
            }

            for (uint i = 0; i <= _rtIndex; i++)
            {
                _dumpRollingTraceBlock(i, filter);
            }
        }

        public void binary(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void binary(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void binary(string header, byte[] data, string subsystem, uint level)
        {
            binary(header, data, subsystem, level, _MAX_DEBUG_LENGTH);
        }

        /// <summary>
        /// Formatting is deferred in a lambda so that no hex string is built unless msg finds the
        /// message wanted; a null array logs the header followed by "null".
        /// </summary>
        public void binary(string header, byte[] data, string subsystem, uint level, uint maxDebugLen)
        {
            if (_anyDebugWanted)
            {
                Func<string> formatter = () => { return header + ((data == null) ? "null" : "") + hexify(data, maxDebugLen); };
                msg(formatter, subsystem, level, maxDebugLen);
            }
        }

        public static string hexify(byte[] data)
        {
            return hexify(data, _MAX_DEBUG_LENGTH, " ");
        }
        public static string hexify(byte[] data, uint maxDebugLen)
        {
            return hexify(data, maxDebugLen, " ");
        }
        public static string hexify(byte[] data, string separator)
        {
            return hexify(data, _MAX_DEBUG_LENGTH, separator);
        }
        /// <summary>
        /// Formats bytes as two-digit lowercase hex joined by separator, keeping only as many bytes
        /// as fit in maxDebugLen (0 means all). For example, 10 bytes with a limit of 10 and
        /// separator " " give a unit length of 3; since 10 &gt; ceil(10/3) = 4, n becomes 10/3 = 3,
        /// producing "aa bb cc". Null or empty data returns "".
        /// </summary>
        public static string hexify(byte[] data,
                                    uint maxDebugLen,
                                    string separator)
        {
            if (separator == null) { separator = ""; }
            int n = (data == null) ? 0 : data.Length;
            int sl = 2 + separator.Length;

            if (n == 0) { return ""; }

            if (maxDebugLen > 0 && n > System.Math.Ceiling((double)maxDebugLen / sl)) { n = (int)(maxDebugLen / sl); }

            // The builder starts with the first byte, so the loop puts a separator only between
            // bytes.
            StringBuilder bob = new StringBuilder(data[0].ToString("x2"), n * sl);

            for (int i = 1; i < n; i++)
            {
                bob.Append(separator);
                bob.Append(data[i].ToString("x2"));
            }

            return bob.ToString();
        }
        /// <summary>
        /// Returns the string unchanged if it is entirely printable ASCII; otherwise it returns the
        /// hex of its ASCII encoding, in which characters outside ASCII encode as '?'.
        /// </summary>
        public string SafeString(string str)
        {
            if (BAD_STR_RE.IsMatch(str))
            {
                return hexify(Encoding.ASCII.GetBytes(str));
            }

            return str;
        }

        public void msg(string msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(string msgText, uint level)
        {
            msg(msgText, "", level, _MAX_DEBUG_LENGTH);
        }

        public void msg(string msgText, string subsystem, uint level)
        {
            msg(msgText, subsystem, level, _MAX_DEBUG_LENGTH);
        }

        /// <summary>
        /// The cast to object sends these overloads to the common object overload, which detects
        /// the delegate and calls it only once the message is known to be wanted.
        /// </summary>
        public void msg(Func<string> msgText)
        {
            msg((object)msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, string subsystem)
        {
            msg((object)msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, uint level)
        {
            msg((object)msgText, "", level, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, string subsystem, uint level)
        {
            msg((object)msgText, subsystem, level, _MAX_DEBUG_LENGTH);
        }

        public void msg(Func<string> msgText, string subsystem, uint level, uint maxDebugLen)
        {
            msg((object)msgText, subsystem, level, maxDebugLen);
        }

        /// <summary>
        /// Common path for all logging calls. The instance subsystem and the call's subsystem are
        /// joined with a dot when both are non-empty, for example "Janus.Foo" and "rx" give
        /// "Janus.Foo.rx"; otherwise whichever is non-empty is used. A Func&lt;string&gt; is called
        /// only after _wanted passes, so filtered messages cost no formatting.
        /// </summary>
        public void msg(object msgText, string subsystem, uint level, uint maxDebugLen)
        {
            if (_subsystem.Length > 0 && subsystem.Length > 0)
            {
                subsystem = _subsystem + "." + subsystem;
            }
            else
            {
                subsystem = _subsystem + subsystem;
            }

            if (_wanted(subsystem, level, maxDebugLen))
            {
                // Clamping happens after the filter so the level can index LEVEL_STR; messages
                // above LEVEL_MAX therefore print with the verbose tag.
                if (level > LEVEL_MAX) { level = LEVEL_MAX; }
                if (msgText is Func<string>) { msgText = ((Func<string>)msgText)(); }
                _log((string)msgText, subsystem, level, maxDebugLen);
            }
        }

        /// <summary>
        /// A message passes only if some output is active and the subsystem's level is at least the
        /// message level. A cached value of -1 falls back to the global level and -2 rejects
        /// everything. For example, with a global level of 2, a -1 subsystem accepts error, warning
        /// and info but not debug.
        /// </summary>
        private static bool _wanted(string subsystem, uint level, uint maxDebugLen)
        {
            bool wanted = _anyDebugWanted;

            if (wanted)
            {
                // First use of a name resolves it against the current patterns and caches the
                // result.
                if (!_subsystems.ContainsKey(subsystem))
                    _initSubsystem(subsystem);

                int subsystemLevel = _subsystems[subsystem];
                if (subsystemLevel == -1)
                {
                    subsystemLevel = (int)_debugLevel;
                }

                wanted = subsystemLevel >= 0 && ((uint)subsystemLevel >= level);
            }

            return wanted;
        }

        public void e(string msgText)
        {
            msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
        }

        public void e(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void e(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
        }

        public void w(string msgText)
        {
            msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
        }

        public void w(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void w(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
        }

        public void i(string msgText)
        {
            msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
        }

        public void i(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void i(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
        }

        public void d(string msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
        }

        public void d(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void d(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
        }

        public void v(string msgText)
        {
            msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(string msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(string msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
        }

        public void v(Func<string> msgText)
        {
            msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(Func<string> msgText, string subsystem)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void v(Func<string> msgText, string subsystem, uint maxDebugLen)
        {
            msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
        }

        public void ebin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void ebin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
        }

        public void ebin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_ERROR, maxDebugLen);
        }

        public void wbin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void wbin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
        }

        public void wbin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_WARNING, maxDebugLen);
        }

        public void ibin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void ibin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
        }

        public void ibin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_INFO, maxDebugLen);
        }

        public void dbin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void dbin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
        }

        public void dbin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_DEBUG, maxDebugLen);
        }

        public void vbin(string header, byte[] data)
        {
            binary(header, data, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void vbin(string header, byte[] data, string subsystem)
        {
            binary(header, data, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
        }

        public void vbin(string header, byte[] data, string subsystem, uint maxDebugLen)
        {
            binary(header, data, subsystem, LEVEL_VERBOSE, maxDebugLen);
        }

        /// <summary>
        /// Rebuilds all pattern state from a comma list. "name=value" entries are settings
        /// (show_cat, max_debug, rolling_trace_blocks); other entries are subsystem patterns where
        /// "name:level" sets a level, a bare name uses the global level, and a leading '-' turns it
        /// off. Settings not in the list revert to their defaults on every call.
        /// </summary>
        private static void _processSubSystemPatterns(string patterns)
        {
            MatchCollection subsystemsMatches = MATCH_SUBSYSTEMS.Matches(patterns);

            _subsystemPatterns = new List<SubsysMatch>();
            _showCat = false;
            _MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;
            _rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;

            foreach (Match subsystemMatch in subsystemsMatches)
            {
                Match m = MATCH_SUBSYSTEM.Match(subsystemMatch.ToString());

                string q = m.Groups[1].Value;
                string eq = m.Groups[2].Value;
                // A missing or non-numeric value yields null, which each branch below maps to its
                // own default.
                int? val = Int.ParseOrNull(m.Groups[3].Value);

                if (eq == "=")
                {
                    // special commands
                    if (q == "show_cat")
                    {
                        _showCat = (val.HasValue && val > 0);
                    }
                    else if (q == "max_debug")
                    {
                        _MAX_DEBUG_LENGTH = (uint)(val ?? (int)DEFAULT_MAX_DEBUG_LENGTH);
                    }
                    else if (q == "rolling_trace_blocks")
                    {
                        // Only takes effect the next time rolling trace is turned on, because
                        // setRollingTrace sizes the ring from this value.
                        _rollingTraceBlocks = (uint)(val ?? (int)DEFAULT_ROLLING_TRACE_BLOCKS);
                    }
                }
                else
                {
                    int value = val ?? -1;

                    // A leading '-' turns a pattern into an exclusion with value -2, overriding
                    // earlier matches because later patterns win.
                    if (q[0] == '-')
                    {
                        q = q.Substring(1);
                        value = -2;
                    }

                    // handle * and convert to regex ^ and $ on match too
                    q = q.Replace(".", "\\.");
                    // Dots are escaped before '*' becomes ".*", so the wildcard's own dot is not
                    // escaped as well; "Janus.*" becomes "Janus\..*".
                    q = q.Replace("*", ".*");
                    // Two regexes per entry: the exact name and any dotted child of it, so
                    // "Janus.Comms" also covers "Janus.Comms.UDP" but not "Janus.CommsX".
                    _subsystemPatterns.Add(new SubsysMatch("^" + q + "$", value));
                    _subsystemPatterns.Add(new SubsysMatch("^" + q + "\\.", value));
                }
            }

            // redo the subsystem levels in case the filtering changes

            Dictionary<string, int> subsystemsList = _subsystems;
            // Cached names are re-resolved against the new patterns so a changed filter applies at
            // once to subsystems that have already logged.
            _subsystems = new Dictionary<string, int>();

            foreach (string name in subsystemsList.Keys)
                _initSubsystem(name);
        }

        /// <summary>
        /// Defaults to -2 (off) when no pattern matches; otherwise the last matching pattern wins.
        /// For example, with "*,-Janus.Comms,Janus.Comms.UDP:4", "Janus.Comms.UDP" matches all
        /// three in turn and ends at 4.
        /// </summary>
        private static void _initSubsystem(string subsystem)
        {
            int v = -2;
            foreach (SubsysMatch pattern in _subsystemPatterns)
            {
                if (pattern.match.IsMatch(subsystem))
                    v = pattern.value;
            }
            _subsystems[subsystem] = v;
        }

        /// <summary>
        /// A null or empty list is treated as "*", enabling every subsystem at the global level.
        /// </summary>
        public static void setSubsystems(string subsystems)
        {
            if (subsystems == null || subsystems.Length == 0)
                subsystems = "*";
            
            _debugSubSystems = subsystems;
            _processSubSystemPatterns(subsystems);
        }

        public static void setLevel(uint level)
        {
            _debugLevel = level; 
        }

        /// <summary>
        /// Turning printing on also prints the software version line.
        /// </summary>
        public static void setPrint(bool doPrint)
        {
            _debugPrint = doPrint;
            _anyDebugWanted = _debugPrint || _rollingTrace != null;

            if (_debugPrint)
            {
                PrintSoftwareVersion();
            }
        }
        
        /// <summary>
        /// Turning on always allocates a fresh ring sized by the current rolling_trace_blocks
        /// setting, discarding any existing trace; turning off drops the buffer and restores the
        /// uint.MaxValue sentinel.
        /// </summary>
        public static void setRollingTrace(bool doRollingTrace)
        {
            if (doRollingTrace)
            {
                _rollingTrace = new List<string>[_rollingTraceBlocks];
                _rollingTrace[0] = new List<string>();
                _rtIndex = 0;
            }
            else
            {
                _rollingTrace = null;
                _rtIndex = UInt32.MaxValue;
            }
            _anyDebugWanted = _debugPrint || _rollingTrace != null;
        }

        /// <summary>
        /// Output goes both to the custom logger, when one is set, and to the Crestron console.
        /// </summary>
        public static void ConsoleOut(string msg)
        {
            if (_CustomLogger != null)
                _CustomLogger(msg);

            CrestronConsole.PrintLine(msg);
        }

        public static void PrintSoftwareVersion()
        {
            ConsoleOut("C# Software Version: " + ProjectInfo.ProjectInfo.ProgInfo.version);
        }

        /// <summary>
        /// Handles console arguments where index 0 is the command word itself, so "debug status"
        /// has two elements and "debug level 3" has three. Any other shape or an unknown keyword
        /// prints the help text; a null array does nothing.
        /// </summary>
        public static void ConsoleCommand(string[] command)
        {
            if (command != null)
            {
                string comm = "";
                foreach (string arg in command)
                    comm = comm + " " + arg;
                DBG.d("Debug console command xxx: " + comm);

                // Re-parses the stored pattern string when the pattern list is empty before acting
                // on the command.
                if (_subsystemPatterns.Count == 0)
                {
                    _processSubSystemPatterns(_debugSubSystems);
                }

                if (2 == command.Length)
                {
                    if (command[1] == "status")
                    {
                        ConsoleOut("Debug level: " + _debugLevel);
                        ConsoleOut("Debug subsystem pattern: " + _debugSubSystems);
                        ConsoleOut("Debug print: " + (_debugPrint ? "on" : "off"));
                        ConsoleOut("Rolling log: " + (_rollingTrace == null ? "off" : "on"));
                        ConsoleOut("Show subsystem: " + (_showCat ? "on" : "off"));
                        ConsoleOut("Registered subsystems:");

                        foreach (var subsys in _subsystems)
                        {
                            // Shows each cached subsystem's resolved value, with -2 shown as "off"
                            // and -1 as "default".
                            ConsoleOut("  " + subsys.Key + ": " 
                                +
                            (subsys.Value == -2 ?
                                "off" :
                            (subsys.Value == -1 ?
                                "default" :
                            subsys.Value.ToString()))
                            );
                        }
                    }
                    else
                    {
                        _debugHelp();
                    }
                }
                else if (3 == command.Length)
                {
                    if (command[1] == "level")
                    {
                        int? level = Int.ParseOrNull(command[2]);
                        // Rejects non-numbers and values outside 0 to LEVEL_MAX, printing the
                        // usage line instead of changing the level.
                        if (level == null || level < 0 || level > LEVEL_MAX)
                        {
                            ConsoleOut("debug level <0-" + LEVEL_MAX + ">");
                        }
                        else
                        {
                            setLevel((uint)level); 
                        }
                    }
                    else if (command[1] == "rolling")
                    {
                        if (command[2] == "on" || command[2] == "off")
                        {
                            setRollingTrace(command[2] == "on");
                        }
                        else if (command[2] == "print")
                        {
                            dumpRollingTrace(null);
                        }
                        else
                        {
                            ConsoleOut("debug rolling <on|off|print>");
                        }
                    }
                    else if (command[1] == "print")
                    {
                        if (command[2] == "on" || command[2] == "off")
                        {
                            setPrint(command[2] == "on");
                        }
                        else
                        {
                            ConsoleOut("debug print <on|off>");
                        }
                    }
                    else if (command[1] == "showsubsystem")
                    {
                        if (command[2] == "on" || command[2] == "off")
                        {
                            // Sets the flag directly without reprocessing patterns, so the next
                            // setSubsystems call resets it unless the list contains "show_cat=1".
                            _showCat = (command[2] == "on");
                        }
                        else
                        {
                            ConsoleOut("debug showsubsystem <on|off>");
                        }
                    }
                    else if (command[1] == "subsystems")
                    {
                        setSubsystems(command[2]);
                    }
                    else
                    {
                        _debugHelp();
                    }
                }
                else
                {
                    _debugHelp();
                }
            }
        }

        private static void _debugHelp()
        {
            ConsoleOut("Debug commands:");
            ConsoleOut("debug level <0-" + LEVEL_MAX + ">");
            ConsoleOut("debug rolling <on|off|print>");
            ConsoleOut("debug print <on|off>");
            ConsoleOut("debug showsubsystem <on|off>");
            ConsoleOut("debug subsystems <subsystem-list>");
            ConsoleOut("debug status");
        }

        #endregion
    }
}
