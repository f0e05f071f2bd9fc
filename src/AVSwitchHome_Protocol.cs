/*
 * Drives an audio/video switcher through a separate switcher control object rather than the RAD
 * transport, which is stopped in both the constructor and Initialize. Routing, power, volume, bass
 * and treble requests arrive as extender API identifiers such as "INPUT#2" and "OUTPUT#5".
 * getInputOutputId reduces them to numbers, and they are sent as output or group commands.
 * Per-output group settings come in through user attributes and are kept in outPutConfig, which
 * decides whether routing addresses an output or its group. Feedback returns through callbacks
 * attached in Initialize: a digital channel reports connection state, and analog array channels
 * update the volume, bass and treble of the matching "OUTPUT#n" extender.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.ExtensionMethods;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Janus.Crestron.AudioControl.DirectorSeries;
using Janus.Debug;

namespace AVSwitchHome
{
    /// <summary>
    /// Holds one switcher control object per driver, and the command methods all go through
    /// instance, so Initialize must run before commands are sent.
    /// </summary>
    class AVSwitchHome_Protocol : AAudioVideoSwitcherProtocol
    {
        /// <summary>
        /// Static, so every protocol instance shares it; each constructor reassigns its
        /// CustomLogger, which leaves the most recently constructed protocol's Log in place.
        /// </summary>
        protected static readonly Debug DBG = Debug.DBG;
        /// <summary>
        /// Left null until Initialize creates it; Dispose releases it.
        /// </summary>
        public AVSwitcher instance;
        /// <summary>
        /// Selects model-specific numbering: M4800 renumbers outputs 9 and 10 in group commands,
        /// and D4600 and D2800 renumber named inputs when routing.
        /// </summary>
        protected AVSwitcher.Models _model;
        protected string _ipAddress;
        protected int _port;

        /// <summary>
        /// Reading this property can send console commands. With EnableLogging and DBG.Enabled both
        /// true, it returns true with no side effect. With EnableLogging true but DBG disabled,
        /// every read turns device debug printing on at level 2 and returns true, or returns false
        /// if instance is still null. With EnableLogging false it returns false, and it also sends
        /// "Debug print off" when DBG is disabled and instance exists.
        /// </summary>
        public bool loggingEnabled
        {
            get
            {
                if (EnableLogging && EnableLogging == DBG.Enabled)
                {
                    return true;
                }

                if (EnableLogging && instance != null)
                {
                    instance.ConsoleCommand("Debug print on");
                    instance.ConsoleCommand("Debug level 2");
                    return true;
                }

                if (!DBG.Enabled && instance != null)
                {
                    instance.ConsoleCommand("Debug print off");
                }

                return false;
            }
        }

        /// <summary>
        /// Matches the word group, optional whitespace and a single digit anywhere in the text,
        /// ignoring case; group 2 holds that digit, so "Group 3" yields 3 and "group12" yields 1.
        /// </summary>
        private readonly Regex GROUP_PATTERN =
            new Regex(@"(group)\s*(\d)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches INPUT# or OUTPUT# followed by digits anywhere in the text, ignoring case; group
        /// 2 holds the number, so "output#5" yields 5.
        /// </summary>
        private readonly Regex IN_OUT_ID_PATTERN =
            new Regex(@"(INPUT|OUTPUT)#(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Group number per output, indexed directly by the 1-based output number, so
        /// SetUserAttribute never writes index 0. A value of 0 means the output is not grouped; any
        /// positive value is the group that routing addresses.
        /// </summary>
        private int[] outPutConfig = new int[16];

        /// <summary>
        /// Only stores the settings. The passed transport is stopped because the device is reached
        /// through the switcher object, which is given ipAddress and port in Initialize.
        /// </summary>
        public AVSwitchHome_Protocol(AVSwitcher.Models model, TcpTransport transport, byte id, string ipAddress,
            int port) : base(transport, id)
        {
            _model = model;
            _ipAddress = ipAddress;
            _port = port;
            transport.Stop();
            // Sends debug output into this driver's Log method.
            DBG.CustomLogger = Log;
        }

        public override void Initialize(object driverData)
        {
            base.Initialize(driverData);
            // Stopped again after base.Initialize, so the RAD transport stays idle and all device
            // traffic goes through instance.
            Transport.Stop();
            // The null check keeps a repeated Initialize from creating a second switcher object.
            if (instance == null)
            {
                instance = new AVSwitcher();
                // The callbacks are attached before init is given the address, port and model
                // number, so device feedback already has handlers.
                instance.StrOutCallbackFn = _onStrOutCallbackFn;
                instance.DigitalOutCallbackFn = _onDigitalOutCallbackFn;
                instance.AnalogOutCallbackFn = _onAnalogOutCallbackFn;
                instance.StrOutArrayCallbackFn = _onStrOutArrayCallbackFn;
                instance.AnalogOutArrayCallbackFn = _onAnalogOutArrayCallbackFn;
                instance.DigitalOutArrayCallbackFn = _onDigitalOutArrayCallbackFn;
                instance.init(_ipAddress, _port, 1, (int) _model);
            }
        }

        /// <summary>
        /// Parses one output's attribute value, updates outPutConfig and pushes the setting right
        /// away with setGroup. A value matching GROUP_PATTERN stores its digit, and a value
        /// containing "zone" in any case stores 0. Any other value leaves the stored entry
        /// unchanged but still resends it. Example: output 3 with "Group 2" stores 2 and calls
        /// setGroup(3, 2, 1).
        /// </summary>
        private void configOutput(int output, string value)
        {
            var mGroup_match = GROUP_PATTERN.Match(value);
            if (mGroup_match.Success)
            {
                try
                {
                    outPutConfig[output] = Convert.ToInt16(mGroup_match.Groups[2].Value);
                }
                catch
                {
                    if (loggingEnabled)
                    {
                        DBG.e(string.Format("Could not set output {0} for value {1}", output.ToString(), value));
                    }
                }
            }
            else if (value.ToLower().Contains("zone"))
            {
                outPutConfig[output] = 0;
            }

            // On M4800, outputs 9 and 10 are sent as 5 and 6 in the group command, while
            // outPutConfig stays indexed by the attribute's own output number.
            if (_model == AVSwitcher.Models.M4800)
            {
                switch (output)
                {
                    case 9:
                        instance.setGroup(5, (short) outPutConfig[output], 1);
                        break;
                    case 10:
                        instance.setGroup(6, (short) outPutConfig[output], 1);
                        break;
                    default:
                        instance.setGroup(output, (short) outPutConfig[output], 1);
                        break;
                }
            }
            else
            {
                instance.setGroup(output, (short) outPutConfig[output], 1);
            }

            if (loggingEnabled)
            {
                DBG.d(string.Format("configOutput - Outout : {0} - value : {1} - outPutConfig[output] : {2}",
                    output.ToString(), value, outPutConfig[output].ToString()));
            }
        }

        /// <summary>
        /// Resends the stored group setting for outputs 1 through instance.maxZones. On M4800 only
        /// outputs 1 to 4, 9 and 10 are sent, with 9 and 10 renumbered to 5 and 6 as in
        /// configOutput, and the rest are skipped. A maxZones of 0 or less logs an error regardless
        /// of loggingEnabled and sends nothing.
        /// </summary>
        private void configAllOutputs()
        {
            if (instance.maxZones > 0)
            {
                if (_model == AVSwitcher.Models.M4800)
                {
                    for (int i = 1; i <= instance.maxZones; i++)
                    {
                        switch (i)
                        {
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                                instance.setGroup(i, (short) outPutConfig[i], 1);
                                break;
                            case 9:
                                instance.setGroup(5, (short) outPutConfig[i], 1);
                                break;
                            case 10:
                                instance.setGroup(6, (short) outPutConfig[i], 1);
                                break;
                        }
                    }
                }
                else
                {
                    for (int i = 1; i <= instance.maxZones; i++)
                    {
                        instance.setGroup(i, (short) outPutConfig[i], 1);
                    }
                }
            }
            else
            {
                DBG.e(string.Format("configAllOutputs can not configure all outputs - invalid maxZones {0}",
                    instance.maxZones));
            }
        }

        /// <summary>
        /// Maps raw linearly from the range rawMin to rawMax onto scaledMin to scaledMax, with no
        /// clamping, so out-of-range input gives out-of-range output. Callers cast the result to
        /// int, which truncates: 33 percent mapped onto 0 to 20 gives 6.6 and so 6, and 6 mapped
        /// back to percent gives 30.
        /// </summary>
        private static float Scale(float raw, float rawMin, float rawMax, float scaledMin, float scaledMax)
        {
            float rawRange = rawMax - rawMin;
            float scaledRange = scaledMax - scaledMin;
            float scaledValue = (raw - rawMin) * (scaledRange / rawRange) + scaledMin;
            return scaledValue;
        }

        /// <summary>
        /// Extracts the number from an INPUT# or OUTPUT# identifier, returning true with that
        /// number on a match and false with id 0 otherwise. A digit run too large for Int16 throws
        /// inside Convert, is logged, and also ends as 0 and false. Callers either test the return
        /// value or treat 0 as failure.
        /// </summary>
        private bool getInputOutputId(string value, out int id)
        {
            var m_match = IN_OUT_ID_PATTERN.Match(value);
            if (m_match.Success)
            {
                try
                {
                    id = System.Convert.ToInt16(m_match.Groups[2].Value);
                    return true;
                }
                catch
                {
                    id = 0;
                    if (loggingEnabled)
                    {
                        DBG.e(string.Format("getInputOutputId - Could not get value from {0}", value));
                    }
                }
            }

            id = 0;
            return false;
        }

        /// <summary>
        /// True when outPutConfig holds a positive group for this output; output has to fall inside
        /// the 16-entry array.
        /// </summary>
        private bool isGrouped(int output)
        {
            if (outPutConfig[output] > 0)
            {
                if (loggingEnabled)
                {
                    DBG.v(string.Format("isGrouped : {0}", "true"));
                }

                return true;
            }
            else
            {
                if (loggingEnabled)
                {
                    DBG.v(string.Format("isGrouped : {0}", "false"));
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the stored group for an output, or 0 when it is ungrouped, using the same test
        /// as isGrouped.
        /// </summary>
        private int getGroup(int output)
        {
            if (outPutConfig[output] > 0)
            {
                if (loggingEnabled)
                {
                    DBG.v(string.Format("getGroup : {0}", outPutConfig[output].ToString()));
                }

                return outPutConfig[output];
            }
            else
            {
                if (loggingEnabled)
                {
                    DBG.v(string.Format("getGroup : {0}", "0"));
                }

                return 0;
            }
        }

        /// <summary>
        /// String feedback is ignored.
        /// </summary>
        void _onStrOutCallbackFn(uint value, Crestron.SimplSharp.SimplSharpString str)
        {
        }

        /// <summary>
        /// Only channel 1 is handled, with the connection state carried in value2.
        /// </summary>
        void _onDigitalOutCallbackFn(uint value, uint value2)
        {
            switch (value)
            {
                case 1:
                {
                    _onConnectionStateFeedback((ushort) value2);
                    break;
                }
            }
        }

        /// <summary>
        /// Single analog feedback is ignored; levels arrive through the array callback instead.
        /// </summary>
        void _onAnalogOutCallbackFn(uint value, uint value2)
        {
        }

        void _onStrOutArrayCallbackFn(uint value, uint value2, Crestron.SimplSharp.SimplSharpString str)
        {
        }

        /// <summary>
        /// value selects the channel, value2 is the output number and value3 the level. Channel 6
        /// is volume, 7 is bass and 8 is treble, and other channels are dropped.
        /// </summary>
        void _onAnalogOutArrayCallbackFn(uint value, uint value2, uint value3)
        {
            switch (value)
            {
                case 6:
                {
                    _onVolumeFeedback(value2, value3);
                    break;
                }
                case 7:
                {
                    _onBassFeedback(value2, value3);
                    break;
                }
                case 8:
                {
                    _onTrebleFeedback(value2, value3);
                    break;
                }
            }
        }

        /// <summary>
        /// Digital array feedback is ignored.
        /// </summary>
        void _onDigitalOutArrayCallbackFn(uint value, uint value2, uint str)
        {
        }

        /// <summary>
        /// Reports connected only for exactly 1; any other value, 0 included, reports disconnected.
        /// </summary>
        void _onConnectionStateFeedback(ushort value)
        {
            ConnectionChanged((value == 1));
        }

        /// <summary>
        /// Only logs the route it receives; no extender state is changed here.
        /// </summary>
        void _onOutputToInputFeedback(ushort output, ushort input, ushort devNum, Crestron.SimplSharp.SimplSharpString type)
        {
            if (loggingEnabled)
            {
                DBG.i("_onOutputToInputFeedback " + type + "unit " + devNum + " out " + output + " <- in " + input);
            }
        }

        /// <summary>
        /// Copies device volume to the extender whose ApiIdentifier is "OUTPUT#n", which is the
        /// same form getInputOutputId parses for commands. Unlike bass and treble, the level is
        /// stored as VolumePercent without scaling.
        /// </summary>
        void _onVolumeFeedback(uint output, uint level)
        {
            if (loggingEnabled)
            {
                DBG.i(string.Format("_onVolumeFeedback output {0} - level {1}", output, level));
            }

            string apiIdentifier = string.Format("OUTPUT#{0}", output.ToString());
            if (loggingEnabled)
            {
                DBG.d(string.Format("_onVolumeFeedback - ApiIdentifier : {0}", apiIdentifier));
            }

            if (apiIdentifier.HasValue())
            {
                AudioVideoExtender avExtender = GetExtenderByApiIdentifier(apiIdentifier);
                avExtender.VolumePercent = level;
                if (loggingEnabled)
                {
                    DBG.i(string.Format("_onVolumeFeedback - avExtender : {0} - level : {1}", avExtender.ApiIdentifier,
                        level.ToString()));
                }
            }
        }

        /// <summary>
        /// Converts device bass from 0 to 20 into percent before storing it, so level 4 becomes 20
        /// and level 20 becomes 100.
        /// </summary>
        void _onBassFeedback(uint output, uint level)
        {
            if (loggingEnabled)
            {
                DBG.i(string.Format("_onBassFeedback output {0} - level {1}", output, level));
            }

            string apiIdentifier = string.Format("OUTPUT#{0}", output.ToString());
            if (loggingEnabled)
            {
                DBG.d(string.Format("_onBassFeedback - ApiIdentifier : {0}", apiIdentifier));
            }

            if (apiIdentifier.HasValue())
            {
                AudioVideoExtender avExtender = GetExtenderByApiIdentifier(apiIdentifier);
                avExtender.BassPercent = (int) Scale(level, 0, 20, 0, 100);
                if (loggingEnabled)
                {
                    DBG.i(string.Format("_onBassFeedback - avExtender : {0} - level : {1}", avExtender.ApiIdentifier,
                        avExtender.BassPercent.ToString()));
                }
            }
        }

        /// <summary>
        /// Uses the same 0 to 20 to percent conversion as bass feedback and stores the result in
        /// TreblePrecent.
        /// </summary>
        void _onTrebleFeedback(uint output, uint level)
        {
            if (loggingEnabled)
            {
                DBG.i(string.Format("_onTrebleFeedback output {0} - level {1}", output, level));
            }

            string apiIdentifier = string.Format("OUTPUT#{0}", output.ToString());
            if (loggingEnabled)
            {
                DBG.d(string.Format("_onTrebleFeedback - ApiIdentifier : {0}", apiIdentifier));
            }

            if (apiIdentifier.HasValue())
            {
                AudioVideoExtender avExtender = GetExtenderByApiIdentifier(apiIdentifier);
                avExtender.TreblePrecent = (int) Scale(level, 0, 20, 0, 100);
                if (loggingEnabled)
                {
                    DBG.i(string.Format("_onTrebleFeedback - avExtender : {0} - level : {1}", avExtender.ApiIdentifier,
                        avExtender.TreblePrecent.ToString()));
                }
            }
        }

        /// <summary>
        /// Releases the switcher object. If Initialize never ran, instance is null, and the
        /// resulting exception is caught and only logged.
        /// </summary>
        public override void Dispose()
        {
            if (loggingEnabled)
            {
                DBG.i("Dispose Called");
            }

            try
            {
                instance.Dispose();
            }
            catch
            {
                if (loggingEnabled)
                {
                    DBG.i("Dispose() - nothing to dispose of");
                }
            }
        }

        /// <summary>
        /// With both ids present, powers the target on and selects the source, addressing the
        /// output's group when outPutConfig holds one. Example: "INPUT#2" to "OUTPUT#5" with group
        /// 3 stored for output 5 sends setPower(3, 1, "GRP") and setSource(3, 2, "GRP"); with no
        /// group it sends the same calls for 5 with "Z". With only an output id, that output is
        /// powered off.
        /// </summary>
        public override void RouteAudioInput
            (string inputId, string outputId)
        {
            if (loggingEnabled)
            {
                DBG.i("RouteAudioInput, inputId ====> " + inputId + " , outputId ====> " + outputId);
            }

            // The non-short-circuit & evaluates both HasValue checks; if either id is missing,
            // routing is skipped.
            if (inputId.HasValue() & outputId.HasValue())
            {
                int input;
                getInputOutputId(inputId, out input);
                int output;
                getInputOutputId(outputId, out output);
                // The parse results are not tested directly; a 0 from a failed parse is what stops
                // routing here.
                if (input == 0 || output == 0)
                {
                    if (loggingEnabled)
                    {
                        DBG.e(string.Format("RouteVideoInput invalid value, input ====> {0} , output ====> {1}", input,
                            output));
                    }
                    return;
                }

                // For D4600 and D2800, an input extender whose Name contains "Local", "Bus Input
                // 1" or "Bus Input 2" is sent as 15, 13 or 14 instead of its parsed number. The
                // checks run in that order, and other names keep the parsed number.
                if ((_model == AVSwitcher.Models.D4600) | (_model == AVSwitcher.Models.D2800))
                {
                    AudioVideoExtender inputExtender = GetExtenderByApiIdentifier(inputId);
                    if (inputExtender.Name.Contains("Local"))
                    {
                        input = 15;
                    }
                    else if (inputExtender.Name.Contains("Bus Input 1"))
                    {
                        input = 13;
                    }
                    else if (inputExtender.Name.Contains("Bus Input 2"))
                    {
                        input = 14;
                    }

                    if (loggingEnabled)
                    {
                        DBG.d(string.Format("RouteVideoInput - Converted input to {0}", input.ToString()));
                    }
                }

                // Exceptions from the device calls are caught and logged, so a failed route is not
                // reported to the caller.
                try
                {
                    if (isGrouped(output))
                    {
                        // Power is switched on before the source is selected.
                        instance.setPower(getGroup(output), 1, "GRP");
                        instance.setSource(getGroup(output), input, "GRP");
                    }
                    else
                    {
                        instance.setPower(output, 1, "Z");
                        instance.setSource(output, input, "Z");
                    }
                }
                catch
                {
                    if (loggingEnabled)
                    {
                        DBG.e("RouteVideoInput - Invalid , inputId ====> " + inputId + " , outputId ====> " +
                              outputId);
                    }
                }

            }

            else if (outputId.HasValue())
            {
                // Reached when inputId is empty: the output is powered off directly, without
                // checking whether it belongs to a group.
                int output;
                getInputOutputId(outputId, out output);
                instance.setPower(output, 0, "Z");
            }
        }

        /// <summary>
        /// Sends the volume unscaled to the output named by the extender's ApiIdentifier, and sends
        /// nothing when that identifier does not parse. Unlike the other extender methods, it does
        /// not call the base implementation first.
        /// </summary>
        public override void ExtenderSetVolume
            (AudioVideoExtender extender, uint volume)
        {
            if (loggingEnabled)
            {
                DBG.i(string.Format("Extender {0} to Volume {1}",
                    extender.ApiIdentifier, volume.ToString()));
            }

            try
            {
                int output;
                if (getInputOutputId(extender.ApiIdentifier, out output))
                {
                    instance.setVolume(output, (int) volume, "Z");
                }
            }
            catch
            {
                if (loggingEnabled)
                {
                    DBG.e(string.Format("Could not set {0} volume to {1}",
                        extender.ApiIdentifier, volume.ToString()));
                }
            }
        }

        /// <summary>
        /// Calls the base implementation first, then powers off the output directly even when it
        /// belongs to a group; an identifier that does not parse sends nothing.
        /// </summary>
        public override void ExtenderPowerOff
            (AudioVideoExtender extender)
        {
            base.ExtenderPowerOff(extender);
            if (loggingEnabled)
            {
                DBG.i(string.Format("Extender {0} to Power Off",
                    extender.ApiIdentifier));
            }

            try
            {
                int output;
                if (getInputOutputId(extender.ApiIdentifier, out output))
                {
                    instance.setPower(output, 0, "Z");
                }
            }
            catch
            {
                if (loggingEnabled)
                {
                    DBG.e(string.Format("Could not set {0} Power to off",
                        extender.ApiIdentifier));
                }
            }
        }

        /// <summary>
        /// Same flow as ExtenderPowerOff, sending power value 1.
        /// </summary>
        public override void ExtenderPowerOn
            (AudioVideoExtender extender)
        {
            base.ExtenderPowerOn(extender);
            if (loggingEnabled)
            {
                DBG.i(string.Format("Extender {0} to Power On",
                    extender.ApiIdentifier));
            }

            try
            {
                int output;
                if (getInputOutputId(extender.ApiIdentifier, out output))
                {
                    instance.setPower(output, 1, "Z");
                }
            }
            catch
            {
                if (loggingEnabled)
                {
                    DBG.e(string.Format("Could not set {0} Power to On",
                        extender.ApiIdentifier));
                }
            }
        }

        /// <summary>
        /// The base call runs first. The percent is then converted to the 0 to 20 device range
        /// before sending, so 75 percent gives 15 and 33 percent gives 6 after truncation.
        /// </summary>
        public override void ExtenderSetBass
            (AudioVideoExtender extender, int percentLevel)
        {
            base.ExtenderSetBass(extender, percentLevel);
            if (loggingEnabled)
            {
                DBG.i(string.Format("Extender {0} to Bass : {1}",
                    extender.ApiIdentifier, percentLevel.ToString()));
            }

            int bassValue = (int) Scale(percentLevel, 0, 100, 0, 20);
            try
            {
                int output;
                if (getInputOutputId(extender.ApiIdentifier, out output))
                {
                    instance.setBass(output, bassValue, "Z");
                }
            }
            catch
            {
                if (loggingEnabled)
                {
                    DBG.e(string.Format("Could not set {0} Bass to {1}",
                        extender.ApiIdentifier, percentLevel.ToString()));
                }
            }
        }

        /// <summary>
        /// Same flow as ExtenderSetBass: for example, 50 percent becomes treble level 10.
        /// </summary>
        public override void ExtenderSetTreble
            (AudioVideoExtender extender, int percentLevel)
        {
            base.ExtenderSetTreble(extender, percentLevel);
            if (loggingEnabled)
            {
                DBG.i(string.Format("Extender {0} to Treble to {1}",
                    extender.ApiIdentifier, percentLevel.ToString()));
            }

            int trebleValue = (int) Scale(percentLevel, 0, 100, 0, 20);
            try
            {
                int output;
                if (getInputOutputId(extender.ApiIdentifier, out output))
                {
                    instance.setTreble(output, trebleValue, "Z");
                }
            }
            catch
            {
                if (loggingEnabled)
                {
                    DBG.e(string.Format("Could not set {0} treble to {1}",
                        extender.ApiIdentifier, percentLevel.ToString()));
                }
            }
        }

        /// <summary>
        /// Null or empty values are ignored before dispatch. Output1Config to Output12Config each
        /// go to configOutput with the matching output number. "Support" sends the value verbatim
        /// as a console command to the switcher object, and unknown ids are ignored.
        /// </summary>
        public override void SetUserAttribute
            (string attributeId, string attributeValue)
        {
            if (loggingEnabled)
            {
                DBG.i(string.Format("attributeId : {0}", attributeId));
            }

            if (string.IsNullOrEmpty(attributeValue))
            {
                if (loggingEnabled)
                {
                    Log("User attribute value was null or empty");
                }

                return;
            }

            switch (attributeId)
            {
                case "Output1Config":
                    configOutput(1, attributeValue);
                    break;
                case "Output2Config":
                    configOutput(2, attributeValue);
                    break;
                case "Output3Config":
                    configOutput(3, attributeValue);
                    break;
                case "Output4Config":
                    configOutput(4, attributeValue);
                    break;
                case "Output5Config":
                    configOutput(5, attributeValue);
                    break;
                case "Output6Config":
                    configOutput(6, attributeValue);
                    break;
                case "Output7Config":
                    configOutput(7, attributeValue);
                    break;
                case "Output8Config":
                    configOutput(8, attributeValue);
                    break;
                case "Output9Config":
                    configOutput(9, attributeValue);
                    break;
                case "Output10Config":
                    configOutput(10, attributeValue);
                    break;
                case "Output11Config":
                    configOutput(11, attributeValue);
                    break;
                case "Output12Config":
                    configOutput(12, attributeValue);
                    break;
                case "Support":
                    instance.ConsoleCommand(attributeValue);
                    break;
            }
        }

        /// <summary>
        /// Boolean attributes are accepted and ignored.
        /// </summary>
        public override void SetUserAttribute
            (string attributeId, bool attributeValue)
        {
        }
    }
}
