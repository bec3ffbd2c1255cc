/*
 * Parses the fourteen-field record holding a plugin's names, vendor version, plugin-API version,
 * category and eight capability answers. Numeric fields go through error-swallowing converters
 * that give 0. The capability fields become three-state: a positive value means yes, a negative
 * one means no, and 0, including unparseable text, leaves the answer unknown (null). Only a wrong
 * field count throws.
 */
using System;
using System.Linq;

namespace VSTScan
{
    public class ExtendedVSTInfo
    {
        private Int64 DoInt64ConvertWithExceptionHandling(string s)
        {
            long l = 0;
            try
            {
                l = Convert.ToInt64(s);
            }
            catch (FormatException fex)
            {
                var message = string.Format("Convert specification: {0}", fex.Message);
            }
            catch (OverflowException oex)
            {
                var message = string.Format("Convert specification: {0}", oex.Message);
            }
            catch (Exception ex)
            {
                var message = string.Format("Convert specification: {0}", ex.Message);
            }
            return l;
        }

        /// <summary>
        /// Narrowing from Int64 is unchecked, so high bits are dropped: "4294967297" gives 1 and
        /// "-1" gives 4294967295.
        /// </summary>
        private UInt32 DoInt64ConvertAndUInt32CastWithExceptionHandling(string s)
        {
            Int64 l = DoInt64ConvertWithExceptionHandling(s);
            uint u = 0;
            try
            {
                u = (UInt32)l;
            }
            catch (InvalidCastException icex)
            {
                var message = string.Format("Convert specification: {0}", icex.Message);
            }
            catch (Exception ex)
            {
                var message = string.Format("Convert specification: {0}", ex.Message);
            }
            return u;
        }

        private sbyte DoSByteConvertWithExceptionHandling(string s)
        {
            sbyte sb = 0;
            try
            {
                sb = Convert.ToSByte(s);
            }
            catch (FormatException fex)
            {
                var message = string.Format("Convert specification: {0}", fex.Message);
            }
            catch (OverflowException oex)
            {
                var message = string.Format("Convert specification: {0}", oex.Message);
            }
            catch (Exception ex)
            {
                var message = string.Format("Convert specification: {0}", ex.Message);
            }

            return sb;
        }

        /// <summary>
        /// The constructor always overwrites this with field 4, so VstVersion never sees the
        /// initializer.
        /// </summary>
        private readonly uint vstVersion = 2;

        public ExtendedVSTInfo(string PipeString)
        {
            const byte numParts = 14;
            // Uses the same 0x19 separator as the basic record. The indexes below follow wire
            // order.
            var pipeStringSplitted = PipeString.Split('\x19');

            if (numParts != pipeStringSplitted.Length)
            {
                throw new ArgumentException(
                    $"The string argument for the 'ExtendedVSTInfo' constructor ('{PipeString}' "
                    + $"- received from the pipe) doesn't contain the expected {numParts} parts! "
                    + $"It has {pipeStringSplitted.Length} parts.",
                    nameof(PipeString));
            }

            EffectName = pipeStringSplitted[0];
            VendorName = pipeStringSplitted[1];
            ProductName = pipeStringSplitted[2];
            VendorVersion = DoInt64ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[3]);
            vstVersion = DoInt64ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[4]);
            
            // Values outside 0 to 11 leave Category at the enum's default member (0). Unparseable
            // text also yields 0 and so lands on that same member.
            Int64 cat = DoInt64ConvertWithExceptionHandling(pipeStringSplitted[5]);
            if ((11 >= cat) && (0 <= cat))
            {
                Category = (Category)cat;
            }

            // For example, "1" sets true, "-1" sets false, and "0" or "x" leaves null. Values
            // outside -128 to 127 also fail to parse and leave null.
            sbyte sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[6]);
            if (0 != sb)
            {
                CanDoSendVstEvents = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[7]);
            if (0 != sb)
            {
                CanDoSendVstMidiEvent = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[8]);
            if (0 != sb)
            {
                CanDoReceiveVstEvents = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[9]);
            if (0 != sb)
            {
                CanDoReceiveVstMidiEvent = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[10]);
            if (0 != sb)
            {
                CanDoReceiveVstTimeInfo = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[11]);
            if (0 != sb)
            {
                CanDoOffline = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[12]);
            if (0 != sb)
            {
                CanDoMidiProgramNames = sb > 0;
            }

            sb = DoSByteConvertWithExceptionHandling(pipeStringSplitted[13]);
            if (0 != sb)
            {
                CanDoBypass = sb > 0;
            }
        }

    public override string ToString()
    {
        // Reports only the first two capability answers.
        return $"EffectName : '{EffectName}' - "
            + $"VendorName: '{VendorName}' - "
            + $"ProductName: '{ProductName}' - "
            + $"VendorVersion: '{VendorVersion}' - "
            + $"VstVersion: '{VstVersion}' - "
            + $"Category: '{Category}' - "
            + $"CanDoSendVstEvents: '{CanDoSendVstEvents}' - "
            + $"CanDoSendVstMidiEvent: '{CanDoSendVstMidiEvent}'";
    }

    // Properties

    public string EffectName { get; }

    public string VendorName { get; }

    public string ProductName { get; }

    public UInt32 VendorVersion { get; }

    public string VstVersion
        {
        get
        {
            // Maps the four-digit form to dotted text, for example 2400 to "2.4". Any other value,
            // such as 1 or 2500, is shown as the plain number.
            switch (vstVersion)
            {
                case 2400:
                    return "2.4";
                case 2300:
                    return "2.3";
                case 2200:
                    return "2.2";
                case 2100:
                    return "2.1";
                case 2000:
                    return "2.0";
                default:
                    return vstVersion.ToString();
            }
        }
    }

    public Category Category { get; }

    public bool? CanDoSendVstEvents { get; }

    public bool? CanDoSendVstMidiEvent { get; }

    public bool? CanDoReceiveVstEvents { get; }

    public bool? CanDoReceiveVstMidiEvent { get; }

    public bool? CanDoReceiveVstTimeInfo { get; }

    public bool? CanDoOffline { get; }

    public bool? CanDoMidiProgramNames { get; }

    public bool? CanDoBypass { get; }
    }
}
