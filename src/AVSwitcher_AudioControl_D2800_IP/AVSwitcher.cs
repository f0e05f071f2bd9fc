/*
 * Drives a zone audio switcher over TCP. The panel-facing set methods check a zone and value
 * against the selected model, build a text command and queue it on the message handler.
 * parseSystemStat and OnCompleteMessageReceived turn device text into feedback, which goes out
 * through the join callback delegates. The model number stored by init decides zone limits, source
 * numbering and how zones 9 and up are spelled in commands. Local volume, bass and treble changes
 * update feedback at once and open a throttle window. During that window, device-reported levels
 * are held as targets and replayed later by a timer, so a panel ramp is not pulled back by replies
 * that have fallen behind.
 */
using Crestron.SimplSharp;

using Janus.Comms;
using Janus.MessageHandler;
using Janus.Timer;
using Janus.Debug;

using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Janus.Crestron.AudioControl.DirectorSeries
{
  public class AVSwitcher : IDisposable
  {
    /// <summary>
    /// Shared logger for the class, used at its v, d, i and e levels throughout. ConsoleCommand
    /// forwards console debug commands to the Debug class.
    /// </summary>
    protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AVSwitcher).FullName);

    /// <summary>
    /// Values 1 to 4 are also the indexes into MAX_ZONES. init stores the chosen value as a plain
    /// int in model, so every model check compares against casts of these members.
    /// </summary>
    public enum Models
    {
      D4600 = 1,
      M4800,
      M6400,
      D2800,
    }
    /// <summary>
    /// Indexed by the Models value. Slot 0 gives 0 zones for a model that init has not set yet.
    /// Example: D2800 is 4, which reads the last entry, 4.
    /// </summary>
    private int[] MAX_ZONES = { 0, 8, 6, 10, 4 };//d4600, m4800, m6400, d2800
    /// <summary>
    /// Reads MAX_ZONES with the stored model. A model outside 0 to 4 throws inside the array
    /// lookup; that exception is logged and reported as 0 zones instead of reaching the caller.
    /// </summary>
    public int maxZones
    {
      get
      {
        try
        {
          return MAX_ZONES[model];
        }
        catch (Exception e)
        {
          DBG.e(String.Format("Invalid model {0}, in MAX_ZONE", model));
          return 0;
        }
      }
    }
    public enum SerialJoin
    {
      CONNECTION_STATUS = 1
    }

    public enum DigitalJoin
    {
      CONNECTED = 1
    }

    /// <summary>
    /// Join numbers for per-zone analog feedback sent through AnalogOutArrayCallbackFn. BASS,
    /// TREBLE and SOURCE follow VOLUME as 7, 8 and 9.
    /// </summary>
    public enum AnalogArrayJoin
    {
      VOLUME = 6,
      BASS,
      TREBLE,
      SOURCE,
    }

    /// <summary>
    /// Join numbers for per-zone digital feedback. IN_GROUP_1 to IN_GROUP_4 follow MUTE as 11 to
    /// 14, and updateGroup drives all four together.
    /// </summary>
    public enum DigitalArrayJoin
    {
      POWER = 1,
      LOUDNESS = 5,
      MUTE = 10,
      IN_GROUP_1,
      IN_GROUP_2,
      IN_GROUP_3,
      IN_GROUP_4,
    }

    /// <summary>
    /// Source numbers for the bus and local inputs on the D4600 and D2800. validSourceForModel,
    /// getSwitchId and updateSwitch all translate to and from these values.
    /// </summary>
    enum Inputs
    {
      BUS_A = 13,
      BUS_B,
      LOCAL,
    }
    /// <summary>
    /// Panel-scale limits and step for volume. OFFSET is 0 because setVolume sends the panel value
    /// unchanged.
    /// </summary>
    public enum Volumes
    {
      MIN = 0,
      MAX = 100,
      INCREMENT = 2,
      OFFSET = 0,
    }
    /// <summary>
    /// Panel bass runs 0 to 20, while the device value is the panel value less OFFSET, so panel 10
    /// is device 0. setBass subtracts the offset and device replies add it back.
    /// </summary>
    public enum Bass
    {
      MIN = 0,
      MAX = 20,
      INCREMENT = 1,
      OFFSET = 10,
    };
    /// <summary>
    /// Same mapping as Bass: panel 0 to 20 equals device -10 to 10.
    /// </summary>
    public enum Treble
    {
      MIN = 0,
      MAX = 20,
      INCREMENT = 1,
      OFFSET = 10,
    };
    CrestronSharpMsgHandler _msgHandlerNew;
    SimplSharpString _strMessage = "";

    /// <summary>
    /// Null until the first connection event, so the first CONNECTED report always reaches the
    /// panel; see ConnectionStateChanged.
    /// </summary>
    bool? _connected;
    /// <summary>
    /// Set by init to the raw Models number. It stays 0 until then, and MAX_ZONES gives 0 zones for
    /// that value.
    /// </summary>
    int model;

    bool disposed = false;
    /// <summary>
    /// Builds a handler that has no connection and wires each of the six timers to its callback.
    /// The handler that talks to the device is created later in CreateTCPConnection, which init
    /// calls.
    /// </summary>
    public AVSwitcher()
    {
      _msgHandlerNew = new CrestronSharpMsgHandler(this);
      targetVolumeTimer = new Janus.Timer.AsyncTimer("targertVolTimer");
      throttleVolumeTimer = new Janus.Timer.AsyncTimer("throttleVolumeTimer");

      targetBassTimer = new Janus.Timer.AsyncTimer("targertBassTimer");
      throttleBassTimer = new Janus.Timer.AsyncTimer("throttleBassTimer");

      targetTrebleTimer = new Janus.Timer.AsyncTimer("targertTrebleTimer");
      throttleTrebleTimer = new Janus.Timer.AsyncTimer("throttleTrebleTimer");

      targetVolumeTimer.Callback = _onTargetVolumeTimer;
      throttleVolumeTimer.Callback = _onThrottleVolumeTimer;

      targetBassTimer.Callback = _onTargetBassTimer;
      throttleBassTimer.Callback = _onThrottleBassTimer;

      targetTrebleTimer.Callback = _onTargetTrebleTimer;
      throttleTrebleTimer.Callback = _onThrottleTrebleTimer;

    }

    /// <summary>
    /// Tears down the message handler first: its poll timer, then the comms, then the handler
    /// itself. Then it disposes the six timers. The disposed flag turns a second call into a no-op.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {

        if (_msgHandlerNew != null)
        {
          _msgHandlerNew._pollTimer.Dispose();
          _msgHandlerNew.CloseComms();
          _msgHandlerNew.Dispose();
        }

        if (targetVolumeTimer != null)
        {
          targetVolumeTimer.Dispose();
        }
        if (throttleVolumeTimer != null)
        {
          throttleVolumeTimer.Dispose();
        }
        if (targetBassTimer != null)
        {
          targetBassTimer.Dispose();
        }
        if (throttleBassTimer != null)
        {
          throttleBassTimer.Dispose();
        }
        if (targetTrebleTimer != null)
        {
          targetTrebleTimer.Dispose();
        }
        if (throttleTrebleTimer != null)
        {
          throttleTrebleTimer.Dispose();
        }

        disposed = true;
      }
    }

    /// <summary>
    /// Public entry point that runs the cleanup once through Dispose(true).
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Tells whether one step of increment in the given direction stays within min..max. Only the
    /// exact string "UP" steps upward; any other action is treated as down. Example: current 98,
    /// increment 2, max 100 gives 100 &lt;= 100, so true; at 99 it gives 101, so false.
    /// </summary>
    public bool valueCheck(string action, double current, int max, int min, int increment)
    {
      if (action == "UP")
      {
        if ((current + increment) <= max)
        {
          return true;
        }
      }
      else
      {
        if ((current - increment) >= min)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Integer twin of the overload above, with the same rules. The step methods call this one with
    /// the cached zone levels.
    /// </summary>
    public bool valueCheck(string action, int current, int max, int min, int increment)
    {
      if (action == "UP")
      {
        if ((current + increment) <= max)
        {
          return true;
        }
      }
      else
      {
        if ((current - increment) >= min)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Inclusive range check, so both ends are allowed. For volume, 0 and 100 pass and 101 fails.
    /// </summary>
    public bool valueCheck(double value, int max, int min)
    {
      if (value <= max && value >= min)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Integer form used by setVolume, setBass and setTreble before a command is built.
    /// </summary>
    public bool valueCheck(int value, int max, int min)
    {
      if (value <= max && value >= min)
      {
        return true;
      }
      return false;
    }

    bool validateIPv4Address(string address)
    {
      Regex r;
      r = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
      return r.Match(address).Success;
    }

    /// <summary>
    /// Source numbers accepted per model: the M4800 takes 4 and below or 9 to 12; the M6400 takes
    /// 10 and below; the D2800 and D4600 take only the three Inputs values 13 to 15. Any other
    /// model rejects every source.
    /// </summary>
    bool validSourceForModel(int source)
    {
      bool valid = false;
      switch (model)
      {
        case (int)Models.M4800:
          if (source <= 4)
          {
            return true;
          }
          if (source >= 9 && source <= 12)
          {
            return true;
          }
          break;
        case (int)Models.M6400:
          if (source <= 10)
          {
            return true;
          }
          return false;
        case (int)Models.D2800:
        case (int)Models.D4600:
          switch (source)
          {
            case (int)Inputs.BUS_A:
            case (int)Inputs.BUS_B:
            case (int)Inputs.LOCAL:
              return true;
          }
          break;
      }
      return valid;
    }

    /// <summary>
    /// Spells a zone for a command. With type "Z", zone 9 becomes "DXOa" and any zone above 9
    /// becomes "DXOb"; everything else is type plus number. Examples: ("Z", 10) gives "DXOb", ("Z",
    /// 3) gives "Z3", ("GRP", 12) gives "GRP12".
    /// </summary>
    string checkedForDigitalZone(string type, int num)
    {
      if (type == "Z" && num > 8)
      {
        if (num == 9)
        {
          return "DXOa";
        }
        return "DXOb";
      }
      return type + num;
    }

    /// <summary>
    /// On the M4800 only zones 1 to 4, 9 and 10 pass; 9 and 10 are sent to the device as zones 5
    /// and 6 (see setPower and updatePower). Other models accept any zone up to the MAX_ZONES entry
    /// for the model. The model must be 0 to 4 here, because the array is read without a guard.
    /// </summary>
    bool validZoneForModel(int zone)
    {
      if (model == (int)Models.M4800)
      {
        switch (zone)
        {
          case 1:
          case 2:
          case 3:
          case 4:
          case 9:
          case 10:
            return true;
          case 5:
          case 7:
          case 8:
          default:
            return false;
        }
      }

      if (zone <= MAX_ZONES[model])
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Group assignment checks only the MAX_ZONES upper bound, without the M4800 gaps that
    /// validZoneForModel applies.
    /// </summary>
    bool validZoneGroupForModel(int zone)
    {
      if (zone <= MAX_ZONES[model])

      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Each level has two timers. The throttle timer (5 s) marks the window after a local change.
    /// The target timer (3 s) replays the last level the device reported during that window.
    /// </summary>
    Janus.Timer.AsyncTimer targetVolumeTimer;
    Janus.Timer.AsyncTimer throttleVolumeTimer;

    Janus.Timer.AsyncTimer targetBassTimer;
    Janus.Timer.AsyncTimer throttleBassTimer;

    Janus.Timer.AsyncTimer targetTrebleTimer;
    Janus.Timer.AsyncTimer throttleTrebleTimer;

    /// <summary>
    /// True while the throttle window after a local change is open. The _restartThrottle methods
    /// set it and the throttle timer callbacks clear it.
    /// </summary>
    bool throttleVolume = false;
    bool throttleBass = false;
    bool throttleTreble = false;

    /// <summary>
    /// Per-zone caches indexed directly by zone number; the replay loops never touch index 0. The
    /// step methods step from zoneVolume and its siblings. The Target arrays hold levels waiting to
    /// be replayed, with 0 meaning nothing is pending.
    /// </summary>
    int[] zoneVolume = new int[16];
    int[] zoneTargetVolume = new int[16];

    int[] zoneBass = new int[16];
    int[] zoneTargetBass = new int[16];

    int[] zoneTreble = new int[16];
    int[] zoneTargetTreble = new int[16];

    /// <summary>
    /// Last group number the device reported for each zone. updateGroup uses it to skip unchanged
    /// reports, and setGroup uses it to decide whether a request toggles the zone out of its group.
    /// </summary>
    int[] zoneGroup = new int[16];

    /// <summary>
    /// Host callback shapes. The array forms take a join number, a zone index and a value; the
    /// plain forms take a join number and a value.
    /// </summary>
    public delegate void StringIntParamDelegate(uint value, SimplSharpString value2);
    public delegate void StringArrayParamDelegate(uint value, uint value2, SimplSharpString str);
    public delegate void TwoIntParamDelegate(uint value, uint value2);
    public delegate void IntArrayParamDelegate(uint value, uint value2, uint str);

    public TwoIntParamDelegate AnalogOutCallbackFn { get; set; }
    public TwoIntParamDelegate DigitalOutCallbackFn { get; set; }
    public StringIntParamDelegate StrOutCallbackFn { get; set; }
    public StringArrayParamDelegate StrOutArrayCallbackFn { get; set; }

    /// <summary>
    /// Unlike the two callbacks used by SendConnStatus, these two are invoked without null checks
    /// on every feedback path. The host must assign both before any feedback is produced.
    /// </summary>
    public IntArrayParamDelegate AnalogOutArrayCallbackFn { get; set; }
    public IntArrayParamDelegate DigitalOutArrayCallbackFn { get; set; }

    /// <summary>
    /// Reports connection status on serial join 1 and digital join 1. Each callback is skipped if
    /// it is not assigned.
    /// </summary>
    private void SendConnStatus(SimplSharpString connStatus, ushort connState)
    {

      if (StrOutCallbackFn != null)
      {
        StrOutCallbackFn((uint)SerialJoin.CONNECTION_STATUS, connStatus.ToString());
      }

      if (DigitalOutCallbackFn != null)
      {
        DigitalOutCallbackFn((uint)DigitalJoin.CONNECTED, connState);
      }
    }

    public void parseSystemStat(string csv)
    {
      string ignore = "\r\n";
      int csvLine = 0;
      string csvLineString = csv + ignore;
      DBG.v("parseSystemStat :: " + csv.IndexOf(ignore));
      while (csvLineString.IndexOf(ignore) != -1)
      {
        csvLine++;
        string systemIndex = csvLineString.Substring(0, csvLineString.IndexOf(ignore));
        //remove systemIndex string, and return carriage 
        csvLineString = csvLineString.Remove(0, systemIndex.Length + 2);
        if (systemIndex.Contains("Digital Out A"))
        {
          csvLine = 10;
        }
        else if (systemIndex.Contains("Digital Out B"))
        {
          csvLine = 11;
        }

        processCsvLine(csvLine, systemIndex);
      }
    }

    /// <summary>
    /// Field positions within one status line, counted from 1. updateFromCsv acts on POWER_STATE
    /// through GROUP and ignores the rest.
    /// </summary>
    enum csvMap
    {
      NAME = 1,
      NUMBER,
      POWER_STATE,
      INPUT,
      VOLUME,
      BASS,
      TREBLE,
      EQ,
      GROUP,
      TEMP,
      SIG_SENSE,
    };

    internal void processCsvLine(int lineNo, string line)
    {
      //lineNo 1 == header info
      int count = 0;
      string zoneSeperator = ",";
      string zone = "";
      if (lineNo == 1)
      {
        return;
      }

      while (line.IndexOf(zoneSeperator) != -1)
      {
        count++;
        zone = line.Substring(0, line.IndexOf(zoneSeperator));
        //remove string, and seperator, for next pass of while loop
        line = line.Remove(0, zone.Length + 1);
        DBG.v("csv line value [" + count + "] :: " + zone);

        updateFromCsv(lineNo - 1, count, zone);
      }
    }

    /// <summary>
    /// Dispatches one field by its position. Power is 1 only when "on" appears after the first
    /// character of the field. Bass and treble arrive on the device's -10..10 scale and gain OFFSET
    /// to reach panel scale, so "-3" becomes 7. Numeric fields go through Int32.Parse, which throws
    /// on text that is not a number.
    /// </summary>
    internal void updateFromCsv(int zone, int element, string value)
    {
      int convInt = 0;
      switch (element)
      {
        case (int)csvMap.NAME:
        case (int)csvMap.NUMBER:
          break;
        case (int)csvMap.POWER_STATE:
          updatePower(zone, (value.IndexOf("on") > 0 ? 1 : 0));
          break;
        case (int)csvMap.INPUT:
          updateInputFromCsv(zone, value);
          break;
        case (int)csvMap.VOLUME:
          updateVolume(zone, Int32.Parse(value));
          break;
        case (int)csvMap.BASS:
          convInt = Int32.Parse(value);
          convInt += (int)Bass.OFFSET;
          updateBass(zone, convInt);
          break;
        case (int)csvMap.TREBLE:
          convInt = Int32.Parse(value);
          convInt += (int)Treble.OFFSET;
          updateTreble(zone, convInt);
          break;
      case (int)csvMap.GROUP:
          updateGroup(zone, Int32.Parse(value));
          break;
      }
    }

    /// <summary>
    /// Prepares an input field for updateSwitch. Spaces are removed, D-series MX names are read as
    /// BX, and M4800 zones 5 and 6 become 9 and 10 to match the numbering used elsewhere. Only the
    /// first three characters are kept, so the field needs at least three once spaces are gone.
    /// Example: "MX 2" on a D2800 becomes "BX2", which updateSwitch maps to BUS_A.
    /// </summary>
    internal void updateInputFromCsv(int zone, string value)
    {
      string valueNoSpace = value.Replace(" ", "");

      if (model == (int)Models.D2800 || model == (int)Models.D4600)
      {
        valueNoSpace = valueNoSpace.Replace("MX", "BX");
      }
      else if (model == (int)Models.M4800)
      {
        switch (zone)
        {
          case 5:
          case 6:
            {
              //zones 5,6 are picked up as zones 9 and 10, so add 4
              zone += 4;
              break;
            }
        }
      }

      string firstThree = valueNoSpace.Substring(0, 3);
      updateSwitch((ushort)zone, "", firstThree);
    }

    /// <summary>
    /// Turns a zone token into a zone number. On the M4800 the single letters a and b map to 9 and
    /// 10; on the M6400 a to d map to 9 to 12. Otherwise letters are stripped and the digits
    /// parsed, so "1b" gives 1. A token with no digits leaves an empty string, which ushort.Parse
    /// rejects.
    /// </summary>
    internal int convertDigiZoneToZone(string digiZone)
    {
      string isolate = Regex.Replace(digiZone, "[a-zA-Z]+", "");

      switch (model)
      {
        case ((int)Models.M4800):
          switch (digiZone)
          {
            case "a":
              return 9;
            case "b":
              return 10;
            default:
              break;
          }
          break;
        case ((int)Models.M6400):
          switch (digiZone)
          {
            case "a":
              return 9;
            case "b":
              return 10;
            case "c":
              return 11;
            case "d":
              return 12;
            default:
              break;
          }
          break;
      }
      return ushort.Parse(isolate);
    }

    /// <summary>
    /// Publishes a zone's current source from a two-letter code plus an optional third character;
    /// switchInfo needs at least two characters. A zone of 0 means the zone is taken from digiZone
    /// instead. MX passes its digit through as the source. DX with a to d gives 9 to 12. BX with 1,
    /// with 2 or a, and with 3 or b gives LOCAL, BUS_A and BUS_B. LX gives LOCAL. Unknown codes
    /// publish nothing. Example: "DXa" gives source 9 and "BX3" gives 14.
    /// </summary>
    internal void updateSwitch(ushort zone, string digiZone, string switchInfo)
    {
      string param1 = switchInfo.Substring(0, 2);
      string param2 = "";
      if (zone == 0)
      {
        zone = (ushort)convertDigiZoneToZone(digiZone);
      }

      if (switchInfo.Length > 2)
      {
        param2 = switchInfo.Substring(2, 1);
      }

      DBG.i("updateSwitch [" + zone + "] :: param1 : " + param1 + " param2 : " + param2);
      switch (param1)
      {
        case "MX":
          AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), ushort.Parse(param2));
          return;
        case "DX":
          //digi input
          switch (param2)
          {
            case "a":
              if (model == (int)Models.M4800)
              {
                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 9);
                return;
              }
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 9);
              return;
            case "b":
              if (model == (int)Models.M4800)
              {
                AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 10);
                return;
              }
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 10);
              return;
            case "c":
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 11);
              return;
            case "d":
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), 12);
              return;
          }
          return;
        case "BX":
          switch (param2)
          {
            case "1":
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (ushort)Inputs.LOCAL);
              return;
            case "2":
            case "a":
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (ushort)Inputs.BUS_A);
              return;
            case "3":
            case "b":
              AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (ushort)Inputs.BUS_B);
              return;
          }
          break;
        case "LX":
          AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.SOURCE, Convert.ToUInt32(zone), (ushort)Inputs.LOCAL);
          return;
      }
    }

    /// <summary>
    /// Sends feedback only when the reported group differs from the cached one. It then sets all
    /// four group joins, so at most the matching one is high and group 0 clears them all. Example:
    /// zone 3 moving to group 2 sends 0, 1, 0, 0 on joins 11 to 14. Because the cache starts at 0,
    /// a first report of 0 sends nothing.
    /// </summary>
    internal void updateGroup(int zone, int zoneInGroup)
    {
      if (zoneGroup[zone] != zoneInGroup)
      {
        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_1, Convert.ToUInt32(zone), (uint)((zoneInGroup == 1) ? 1 : 0));
        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_2, Convert.ToUInt32(zone), (uint)((zoneInGroup == 2) ? 1 : 0));
        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_3, Convert.ToUInt32(zone), (uint)((zoneInGroup == 3) ? 1 : 0));
        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.IN_GROUP_4, Convert.ToUInt32(zone), (uint)((zoneInGroup == 4) ? 1 : 0));
        zoneGroup[zone] = zoneInGroup;
      }
    }

    /// <summary>
    /// Device-reported volume goes straight to feedback unless a local change has opened the
    /// throttle window. In that case the value is parked as the zone's target and the 3 s target
    /// timer is restarted, so only the last report after activity settles is shown.
    /// </summary>
    internal void updateVolume(int zone, int value)
    {
      DBG.i("updateVolume [" + zone + "] :: " + value);
      if (throttleVolume)
      {
        zoneTargetVolume[zone] = value;
        _restartTargetVolumeTimer();
        return;
      }
      updateVolumeFb(zone, value);
    }

    /// <summary>
    /// Same throttling path as updateVolume; the value is already on the panel's 0..20 scale.
    /// </summary>
    internal void updateBass(int zone, int value)
    {
      DBG.i("updateBass [" + zone + "] :: " + value);
      if (throttleBass)
      {
        zoneTargetBass[zone] = value;
        _restartTargetBassTimer();
        return;
      }
      updateBassFb(zone, value);
    }

    /// <summary>
    /// Same path as updateBass, for treble.
    /// </summary>
    internal void updateTreble(int zone, int value)
    {
      DBG.i("updateTreble [" + zone + "] :: " + value);
      if (throttleTreble)
      {
        zoneTargetTreble[zone] = value;
        _restartTargetTrebleTimer();
        return;
      }
      updateTrebleFb(zone, value);
    }

    /// <summary>
    /// On the M4800, the device's zones 5 and 6 are published on the joins for zones 9 and 10, the
    /// numbers the panel side uses for them. Other models publish the zone as given. setPower
    /// performs the reverse mapping.
    /// </summary>
    internal void updatePower(int zone, int state)
    {
      if (model == (int)Models.M4800)
      {
        switch (zone)
        {
          case 5:
          case 6:
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone + 4), (uint)state);
            break;
          default:
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone), (uint)state);
            break;
        }
      }
      else
      {
        DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.POWER, Convert.ToUInt32(zone), (uint)state);
      }
    }

    /// <summary>
    /// Splits the console text on spaces. If the first token contains "debug", in any letter case,
    /// the whole token array goes to the debug console.
    /// </summary>
    public void ConsoleCommand(SimplSharpString cmd)
    {
      string[] cmds = cmd.ToString().Split(' ');

      if (cmds[0].ToLower().Contains("debug"))
      {
        Janus.Debug.Debug.ConsoleCommand(cmds);
        DBG.d("Debugging has been enabled");
      }

    }

    /// <summary>
    /// Queues the status poll, the mute poll and a loudness query for each of zones 1 to 8. The
    /// POLL_MUTE and LOUDNESS_n tags are what OnCompleteMessageReceived compares against when a
    /// reply does not match its command pattern.
    /// </summary>
    public void MessageSendHeartbeat()
    {
      DBG.i("MessageSendHeartbeat");
      sendToQueue("SYSTEMstat?", "POLL_SYSTEM");
      sendToQueue("MUTE?", "POLL_MUTE");
      for (int i = 1; i <= 8; i++)
      {
        sendToQueue("Z" + i + "loudness?", "LOUDNESS_" + i);
      }
    }

    /// <summary>
    /// Builds a fresh connection. The address shape is checked first, and a bad address leaves the
    /// current handler in place. The old handler is closed and disposed before its replacement is
    /// made. The state-change handler is attached before Initialize and OpenComms, so no connection
    /// event raised while opening is missed. The heartbeat is queued right away.
    /// </summary>
    private void CreateTCPConnection(string Ip_Address, ushort Port)
    {
      if (!validateIPv4Address(Ip_Address))
      {
        DBG.e("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
        return;
      }
      CrestronConsole.PrintLine("CreateTCPConnection,  " + Ip_Address + " port = " + Port);
      TCPSocketClient client = new TCPSocketClient();
      client.Initialise(Ip_Address, Port, 32000);
      _msgHandlerNew.CloseComms();
      _msgHandlerNew.Dispose();
      _msgHandlerNew = new CrestronSharpMsgHandler(this);
      _msgHandlerNew.onConnectStateChanged += ConnectionStateChanged;
      _msgHandlerNew.Initialize(client);
      _msgHandlerNew.OpenComms();
      MessageSendHeartbeat();
    }

    /// <summary>
    /// The model is stored before connecting because command checks and reply parsing depend on it.
    /// PollTime is set after CreateTCPConnection because that call replaces the handler. pollTime
    /// is given in minutes, so 5 becomes 300000 ms. The timer callbacks are assigned again to the
    /// same methods as in the constructor.
    /// </summary>
    public void init(string ipAddress, int port, int pollTime, int deviceModel)
    {
      model = deviceModel;
      CreateTCPConnection(ipAddress, (ushort)port);
      _msgHandlerNew.PollTime = pollTime * 60000;

      targetVolumeTimer.Callback = _onTargetVolumeTimer;
      throttleVolumeTimer.Callback = _onThrottleVolumeTimer;

      targetBassTimer.Callback = _onTargetBassTimer;
      throttleBassTimer.Callback = _onThrottleBassTimer;

      targetTrebleTimer.Callback = _onTargetTrebleTimer;
      throttleTrebleTimer.Callback = _onThrottleTrebleTimer;

    }

    /// <summary>
    /// Any state other than 1 is sent as "off".
    /// </summary>
    public string getCmdState(int state)
    {
      string cmdState = "";
      if (state == 1)
      {
        cmdState = "on";
      }
      else
      {
        cmdState = "off";
      }
      return cmdState;
    }

    /// <summary>
    /// Updates the cache before publishing, so the step methods read the level the panel now shows.
    /// </summary>
    private void updateVolumeFb(int zone, int value)
    {
      zoneVolume[zone] = value;
      AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.VOLUME, Convert.ToUInt32(zone), (uint)value);
    }

    private void updateBassFb(int zone, int value)
    {
      zoneBass[zone] = value;
      AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.BASS, Convert.ToUInt32(zone), (uint)value);
    }

    private void updateTrebleFb(int zone, int value)
    {
      zoneTreble[zone] = value;
      AnalogOutArrayCallbackFn((uint)AnalogArrayJoin.TREBLE, Convert.ToUInt32(zone), (uint)value);
    }

    /// <summary>
    /// Every command gets a trailing carriage return and a tag. OnCompleteMessageReceived receives
    /// a tag and compares it against the POLL_MUTE and LOUDNESS_ tags queued here.
    /// </summary>
    private void sendToQueue(string cmd, string tag)
    {
      DBG.d("sendtoQueue " + cmd);
      _msgHandlerNew.AddMessage(new MessageItem(cmd + "\r", tag, 10000, 3));
    }

    /// <summary>
    /// On the M4800, panel zones 9 and 10 are sent to the device as zones 5 and 6. Example: type
    /// "Z", zone 9, state 1 gives "Z5on". The command is built first and queued only if the zone
    /// passes validZoneForModel.
    /// </summary>
    public void setPower(int zone, int state, string type)
    {
      string powerCmd = "";
      DBG.i("setPower - zone: " + zone + " state: " + state + " Type: " + type);

      if (model == (int)Models.M4800)
      {
        switch (zone)
        {
          case 9:
            powerCmd = type + "5" + getCmdState(state);
            break;
          case 10:
            powerCmd = type + "6" + getCmdState(state);
            break;
          default:
            powerCmd = type + zone + getCmdState(state);
            break;
        }
      }
      else
      {
        powerCmd = type + zone + getCmdState(state);
      }

      if (validZoneForModel(zone))
      {
        sendToQueue(powerCmd, "POWER" + zone);
      }
      else
      {
        DBG.d("setPower - Zone Invalid for Model : " + zone);
      }

    }

    /// <summary>
    /// With type Z, zones above 8 are addressed as digital outputs. Example: zone 9, state 1 gives
    /// "DXOaloudness1".
    /// </summary>
    public void setLoudness(int zone, int state, string type)
    {
      DBG.i("setLoudness - zone: " + zone + " state: " + state + " Type: " + type);
      if (validZoneForModel(zone))
      {
        string useType = checkedForDigitalZone(type, zone);
        string loudnessCmd = useType + "loudness" + state;
        sendToQueue(loudnessCmd, "LOUDNESS" + zone);
      }
      else
      {
        DBG.d("setLoudness - Zone Invalid for Model : " + zone);
      }
    }

    /// <summary>
    /// After the zone check and the 0..100 range check, the command is queued and feedback is
    /// updated at once without waiting for the device. The 5 s throttle window is then opened or
    /// extended, so device replies during the change are held back. Example: zone 2, 40 gives
    /// "Z2setvol40".
    /// </summary>
    public void setVolume(int zone, int state, string type)
    {
      DBG.i("setVolume - zone: " + zone + " state: " + state + " Type: " + type);

      if (validZoneForModel(zone))
      {
        if (valueCheck(state, (int)Volumes.MAX, (int)Volumes.MIN))
        {
          string useType = checkedForDigitalZone(type, zone);
          string volCmd = useType + "setvol" + state;
          sendToQueue(volCmd, "SET_VOLUME" + zone);
          updateVolumeFb(zone, state);
          _restartThrottleVolumeTimer();
          return;
        }
        DBG.d("setVolume Out Of Range - zone: " + zone + " state: " + state + " Type: " + type);
      }
      else
      {
        DBG.d("setVolume - Zone Invalid for Model : " + zone);
      }

    }

    /// <summary>
    /// Converts panel scale to device scale for the command, while feedback and cache stay on panel
    /// scale. Example: panel 13 on zone 2 sends "Z2setbass3" and publishes 13.
    /// </summary>
    public void setBass(int zone, int state, string type)
    {
      DBG.i("setBass - zone: " + zone + " state: " + state + " Type: " + type);
      if (validZoneForModel(zone))
      {
        if (valueCheck(state, (int)Bass.MAX, (int)Bass.MIN))
        {
          //incoming state from panel is 10 higher than console, so -10
          int convState = state - (int)Bass.OFFSET;
          string useType = checkedForDigitalZone(type, zone);
          string bassCmd = useType + "setbass" + convState;
          sendToQueue(bassCmd, "SET_BASS" + zone);
          updateBassFb(zone, state);
          _restartThrottleBassTimer();
          return;
        }
        DBG.d("setBass Out Of Range - zone: " + zone + " state: " + state + " Type: " + type);
      }
      else
      {
        DBG.d("setBass - Zone Invalid for Model : " + zone);
      }
    }

    /// <summary>
    /// Mirrors setBass. Example: panel 7 on zone 4 sends "Z4settreble-3".
    /// </summary>
    public void setTreble(int zone, int state, string type)
    {
      DBG.i("setTreble - zone: " + zone + " state: " + state + " Type: " + type);
      if (validZoneForModel(zone))
      {
        if (valueCheck(state, (int)Treble.MAX, (int)Treble.MIN))
        {
          //incoming state from panel is 10 higher than console, so -10
          int convState = state - (int)Treble.OFFSET;
          string useType = checkedForDigitalZone(type, zone);
          string trebleCmd = useType + "settreble" + convState;
          sendToQueue(trebleCmd, "SET_TREBLE" + zone);
          updateTrebleFb(zone, state);
          _restartThrottleTrebleTimer();
          return;
        }
        DBG.d("setBass Out Of Range - zone: " + zone + " state: " + state + " Type: " + type);
      }
      else
      {
        DBG.d("setTreble - Zone Invalid for Model : " + zone);
      }
    }

    /// <summary>
    /// A mute value of 1 sends "mute" and any other value sends "unmute". Example: muting zone 9
    /// gives "DXOamute".
    /// </summary>
    public void setMute(int zone, int mute, string type)
    {
      DBG.i("setMute - zone: " + zone + " state: " + mute + " Type: " + type);
      string muteCmd;
      muteCmd = (mute == 1) ? "mute" : "unmute";

      if (validZoneForModel(zone))
      {
        string useType = checkedForDigitalZone(type, zone);
        string volCmd = useType + muteCmd;
        sendToQueue(volCmd, "SET_MUTE" + zone);
      }
      else
      {
        DBG.d("setMute - Zone Invalid for Model : " + zone);
      }

    }

    /// <summary>
    /// For type Z, the new level is computed from the cached zoneVolume and sent through setVolume,
    /// so the range check and throttling apply. A step that would pass a limit lands on the limit
    /// instead. Example: at 99, UP gives 101, which fails the check, so 100 is sent. Any other type
    /// is treated as a group: "GRP&lt;zone&gt;vol+" or "vol-" is queued and the device does the
    /// stepping.
    /// </summary>
    public void setVolumeStep(int zone, short state, string type)
    {
      DBG.i("setVolumeStep - zone: " + zone + " state: " + state + " Type: " + type);

      string test = (state == 1) ? "UP" : "DOWN";
      if (type == "Z")
      {
        if (valueCheck(test, zoneVolume[zone], (int)Volumes.MAX, (int)Volumes.MIN, (int)Volumes.INCREMENT))
        {
          if (test == "UP")
          {
            int newVol = zoneVolume[zone] + (int)Volumes.INCREMENT;
            setVolume(zone, newVol, type);
            return;
          }

          int newVol2 = zoneVolume[zone] - (int)Volumes.INCREMENT; ;
          setVolume(zone, newVol2, type);
          return;
        }

        if (test == "UP")
        {
          setVolume(zone, (int)Volumes.MAX, type);
          return;
        }
        setVolume(zone, (int)Volumes.MIN, type);
        return;
      }

      string volCmd;

      if (state == 1)
      {
        volCmd = "GRP" + zone + "vol+";
      }
      else
      {
        volCmd = "GRP" + zone + "vol-";
      }

      if (validZoneForModel(zone))
      {

        sendToQueue(volCmd, "GRP_VOLUME");
      }
      else
      {
        DBG.d("setVolumeStep - Zone Invalid for Model : " + zone);
      }
    }

    /// <summary>
    /// Same stepping as setVolumeStep, on the panel's 0..20 bass scale with a step of 1. Example:
    /// at 20, UP fails the check and 20 is sent again.
    /// </summary>
    public void setBassStep(int zone, short state, string type)
    {
      DBG.i("setBassStep - zone: " + zone + " state: " + state + " Type: " + type);

      string test = (state == 1) ? "UP" : "DOWN";
      if (type == "Z")
      {
        if (valueCheck(test, zoneBass[zone], (int)Bass.MAX, (int)Bass.MIN, (int)Bass.INCREMENT))
        {
          if (test == "UP")
          {
            int newVol = zoneBass[zone] + (int)Bass.INCREMENT;
            setBass(zone, newVol, type);
            return;
          }

          int newVol2 = zoneBass[zone] - (int)Bass.INCREMENT; ;
          setBass(zone, newVol2, type);
          return;
        }

        if (test == "UP")
        {
          setBass(zone, (int)Bass.MAX, type);
          return;
        }
        setBass(zone, (int)Bass.MIN, type);
        return;
      }
      string volCmd;

      if (state == 1)
      {
        volCmd = "GRP" + zone + "bass+";
      }
      else
      {
        volCmd = "GRP" + zone + "bass-";
      }

      if (validZoneForModel(zone))
      {
        sendToQueue(volCmd, "GRP_BASS");
      }
      else
      {
        DBG.d("setGrpBase - Zone Invalid for Model : " + zone);
      }
    }

    /// <summary>
    /// Same pattern for treble. The direction string is worked out only for zone steps, since the
    /// group path tests state directly.
    /// </summary>
    public void setTrebleStep(int zone, short state, string type)
    {
      DBG.i("setTrebleStep - zone: " + zone + " state: " + state + " Type: " + type);
      string test;
      if (type == "Z")
      {
        test = (state == 1) ? "UP" : "DOWN";
        if (valueCheck(test, zoneTreble[zone], (int)Treble.MAX, (int)Treble.MIN, (int)Treble.INCREMENT))
        {
          if (test == "UP")
          {
            int newVol = zoneTreble[zone] + (int)Treble.INCREMENT;
            setTreble(zone, newVol, type);
            return;
          }

          int newVol2 = zoneTreble[zone] - (int)Treble.INCREMENT; ;
          setTreble(zone, newVol2, type);
          return;
        }

        if (test == "UP")
        {
          setTreble(zone, (int)Treble.MAX, type);
          return;
        }
        setTreble(zone, (int)Treble.MIN, type);
        return;
      }
      string volCmd;

      if (state == 1)
      {
        volCmd = "GRP" + zone + "treble+";
      }
      else
      {
        volCmd = "GRP" + zone + "treble-";
      }

      if (validZoneForModel(zone))
      {
        sendToQueue(volCmd, "GRP_TREBLE");
      }
      else
      {
        DBG.d("setTrebleStep - Zone Invalid for Model : " + zone);
      }
    }

    /// <summary>
    /// Builds the device name of a zone (input false) or a source (input true) for the model. On D
    /// models, sources 13 to 15 become DXa, DXb and LX, and any other source gives an empty string.
    /// On M models, numbers 9 to 12 become DXOa to DXOd as zones and DXa to DXd as sources; other
    /// numbers become type plus number, or MX plus number for a source. Unknown models give an
    /// empty string.
    /// </summary>
    private string getSwitchId(int zone, string type, bool input)
    {
      switch (model)
      {
        case ((int)Models.D4600):
        case ((int)Models.D2800):
          if (!input)
          {
            return type + zone;
          }
          switch (zone)
          {
            case (int)Inputs.BUS_A:
              return "DXa";
            case (int)Inputs.BUS_B:
              return "DXb";
            case (int)Inputs.LOCAL:
              return "LX";
          }
          break;
        case ((int)Models.M4800):
        case ((int)Models.M6400):
          switch (zone)
          {
            case 9:
              if (!input)
              {
                return "DXOa";
              }
              return "DXa";
            case 10:
              if (!input)
              {
                return "DXOb";
              }
              return "DXb";
            case 11:
              if (!input)
              {
                return "DXOc";
              }
              return "DXc";
            case 12:
              if (!input)
              {
                return "DXOd";
              }
              return "DXd";
            default:
              if (!input)
              {
                return type + zone;
              }
              return "MX" + zone;
          }
      }
      return "";
    }

    /// <summary>
    /// Both names are built first, but the command is queued only if both zone and source are valid
    /// for the model. Examples: on an M6400, zone 3, source 11, type "Z" gives "Z3sourceDXc"; on a
    /// D2800, zone 2, source 13 gives "Z2sourceDXa".
    /// </summary>
    public void setSource(int zone, int source, string type)
    {
      string digiZone = getSwitchId(zone, type, false);
      string digiSource = getSwitchId(source, type, true);

      if (validZoneForModel(zone) && validSourceForModel(source))
      {
        string ZoneSwitchCmd = digiZone + "source" + digiSource;
        sendToQueue(ZoneSwitchCmd, "ZONE_SWITCH" + zone);
      }
      else
      {
        DBG.d("setSource - zone: " + zone.ToString() + ", zoneGroup[zone]: " + zoneGroup[zone] + ", ");
      }
    }

    /// <summary>
    /// Acts as a toggle. If the cached group already equals the request and force is 0, group 0 is
    /// sent to take the zone out. Example: with zone 2 cached in group 3, setGroup(2, 3, 0) sends
    /// "Z2incGRP0", while force 1 sends "Z2incGRP3". The cache changes only when the device reports
    /// back through updateGroup.
    /// </summary>
    public void setGroup(int zone, short group, int force)
    {
      string incGroupCmd = "Z" + zone + "incGRP" + group;

      if (validZoneGroupForModel(zone))
      {

        if (this.zoneGroup[zone] == group && force == 0)
        {
          incGroupCmd = "Z" + zone + "incGRP0";
        }
        else
        {
          incGroupCmd = "Z" + zone + "incGRP" + group;
        }
        sendToQueue(incGroupCmd, "DIRECT_SEND");
      }
      else
      {
        DBG.d("setGroup - Zone Invalid : " + zone + ", for Model : " + model);
      }
    }
    /// <summary>
    /// Runs 3 s after the last held report. It replays every pending target from zone 1 up, copies
    /// it into the cache and resets it to 0, the mark for nothing pending.
    /// </summary>
    private void _onTargetVolumeTimer(AsyncTimer firedBy)
    {
      //restore volume setting

      for (var i = 1; i <= (zoneTargetVolume.Length - 1); i++)
      {
        if (zoneTargetVolume[i] > 0)
        {
          updateVolumeFb(i, zoneTargetVolume[i]);
          zoneVolume[i] = zoneTargetVolume[i];
          zoneTargetVolume[i] = 0;
        }
      }
    }

    /// <summary>
    /// Same replay for bass targets, which are already on panel scale.
    /// </summary>
    private void _onTargetBassTimer(AsyncTimer firedBy)
    {
      for (var i = 1; i <= (zoneTargetBass.Length - 1); i++)
      {
        if (zoneTargetBass[i] > 0)
        {
          updateBassFb(i, zoneTargetBass[i]);
          zoneBass[i] = zoneTargetBass[i];
          zoneTargetBass[i] = 0;
        }
      }
    }

    /// <summary>
    /// Same replay for treble targets.
    /// </summary>
    private void _onTargetTrebleTimer(AsyncTimer firedBy)
    {
      for (var i = 1; i <= (zoneTargetTreble.Length - 1); i++)
      {
        if (zoneTargetTreble[i] > 0)
        {
          updateTrebleFb(i, zoneTargetTreble[i]);
          zoneTreble[i] = zoneTargetTreble[i];
          zoneTargetTreble[i] = 0;
        }
      }
    }

    /// <summary>
    /// Closes the volume throttle window, so device reports go straight to feedback again.
    /// </summary>
    private void _onThrottleVolumeTimer(AsyncTimer firedBy)
    {
      throttleVolume = false;
    }

    private void _onThrottleBassTimer(AsyncTimer firedBy)
    {
      throttleBass = false;
    }

    private void _onThrottleTrebleTimer(AsyncTimer firedBy)
    {
      throttleTreble = false;
    }

    /// <summary>
    /// Each local change stops and recreates the 5 s timer, so during a ramp the window stays open
    /// until 5 s after the last change.
    /// </summary>
    private void _restartThrottleVolumeTimer()
    {
      throttleVolume = true;
      throttleVolumeTimer.Stop();
      throttleVolumeTimer.CreateTimer(5000);
    }

    /// <summary>
    /// Restarting on every held report means the replay happens 3 s after the last report, not the
    /// first.
    /// </summary>
    private void _restartTargetVolumeTimer()
    {
      targetVolumeTimer.Stop();
      targetVolumeTimer.CreateTimer(3000);
    }

    private void _restartThrottleBassTimer()
    {
      throttleBass = true;
      throttleBassTimer.Stop();
      throttleBassTimer.CreateTimer(5000);
    }

    private void _restartTargetBassTimer()
    {
      targetBassTimer.Stop();
      targetBassTimer.CreateTimer(3000);
    }

    private void _restartThrottleTrebleTimer()
    {
      throttleTreble = true;
      throttleTrebleTimer.Stop();
      throttleTrebleTimer.CreateTimer(5000);
    }

    private void _restartTargetTrebleTimer()
    {
      targetTrebleTimer.Stop();
      targetTrebleTimer.CreateTimer(3000);
    }

    /// <summary>
    /// Handles one complete reply. Replies that match the command pattern are dispatched by their
    /// command word; others are recognised by their tag.
    /// </summary>
    internal void OnCompleteMessageReceived(String data, String tag)
    {
      DBG.d("OnCompleteMessageReceived :: " + data);
      // The groups are a destination (Z, GRP or DXO), a zone token, a lowercase command, and an
      // optional value of capitals, digits and minus followed by one optional lowercase letter.
      // The zone token may take one extra digit, a or b. Examples: "Z2vol40" gives zone 2, "vol",
      // "40"; "Z1sourceDXa" gives value "DXa", which becomes source 9.
      Match m = Regex.Match(data, @"(Z|GRP|DXO)(\w[0-9ab]?)([a-z]+)([A-Z0-9-]+)?([a-z])?");

      if (m.Success)
      {
        string destination = m.Groups[1].Value;
        ushort zone = 0;
        string param = "";
        string cmd = m.Groups[3].Value;
        string value = "";

        if (m.Groups[4].Value != "")
        {
          value = m.Groups[4].Value;
          DBG.v("Param :: " + value);
          if (m.Groups[5].Value != "")
          {
            value += m.Groups[5].Value;
          }
        }

        zone = (ushort)convertDigiZoneToZone(m.Groups[2].Value);

        DBG.v("RX CMD :: type : " + destination + " Zone : " + zone + " Cmd : " + cmd);

        switch (cmd)
        {
          case "on":
            updatePower(zone, 1);
            break;
          case "off":
            updatePower(zone, 0);
            break;
          case "mute":
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(zone), 1);
            break;
          case "unmute":
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(zone), 0);
            break;
          case "vol":
            updateVolume(zone, Int32.Parse(value));
            break;
          case "loudness":
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.LOUDNESS, Convert.ToUInt32(zone), UInt32.Parse(value));
            break;
          case "source":
            updateSwitch(zone, param, value);
            break;
          case "grp":
            updateGroup(zone, Int32.Parse(value));
            break;
          // Single-digit zones arrive here as "ass" because the b of bass is taken into the zone
          // token: "Z1bass-3" gives token "1b". The device's -10..10 value gains OFFSET, so -3 is
          // published as 7.
          case "ass":
            updateBass(zone, Int32.Parse(value) + (int)Bass.OFFSET);
            break;
          case "treble":
            updateTreble(zone, Int32.Parse(value) + (int)Treble.OFFSET);
            break;
          default:
            DBG.v("RX CMD : Not Processed : " + cmd);
            DBG.v("RX String : Not Processed : " + data);
            break;
        }
      }
      else
      {
        // Replies that do not match the pattern are read by tag: the mute poll and the per-zone
        // loudness queries from the heartbeat.
        if (tag == "POLL_MUTE")
        {
          //one mute state per zone, separated by spaces
          DBG.d("Mute Poll Found :: " + tag);
          string[] splitString;
          splitString = data.Split(' ');
          // Token i holds zone i+1's mute state as a number, and the last token is not read.
          // Example: "1 0 0 " splits into four tokens, the last one empty, so zones 1 to 3 are
          // set.
          for (int i = 0; i < splitString.Length - 1; i++)
          {
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.MUTE, Convert.ToUInt32(i + 1), UInt32.Parse(splitString[i]));
          }
        }
        else
        {

          // The zone comes from the tag. Example: tag "LOUDNESS_4" with reply "on" sets loudness
          // join 5 for zone 4 to 1; any other reply gives 0.
          if (tag.Contains("LOUDNESS"))
          {
            tag = tag.Replace("LOUDNESS_", "");
            int zone = int.Parse(tag);
            DBG.d("LOUDNESS RX [" + zone + "] :: " + data);
            int state = data == "on" ? 1 : 0;
            DigitalOutArrayCallbackFn((uint)DigitalArrayJoin.LOUDNESS, Convert.ToUInt32(zone), UInt32.Parse(state.ToString()));
          }
        }
      }
    }

    /// <summary>
    /// Publishes only transitions. Connected is sent when the last known state was not connected,
    /// including when no state is known yet. Disconnected is sent only after a connected state, so
    /// repeated events and a failure before the first connection send nothing.
    /// </summary>
    void ConnectionStateChanged(int newState, int oldState)
    {

      if (newState == CrestronSharpMsgHandler.CONNECTED)
      {
        DBG.d("CONNECTED");
        if (_connected != true || _connected == null)
        {
          _connected = true;
          SendConnStatus("CONNECTED", 1);
        }
      }
      else
      {
        DBG.d("DISCONNECTED");
        if (_connected == true)
        {
          _connected = false;
          SendConnStatus("DISCONNECTED", 0);
        }
      }
    }
  }
}
