/*
 * Parses the twelve-field record the pipe client receives for a plugin into its ID, version,
 * channel, parameter and program counts and six feature flags. Each field goes through a converter
 * that swallows conversion errors and yields 0 or false, so a malformed field never stops parsing.
 * Only a wrong field count throws. A second constructor builds a record from a version number
 * alone, with a fixed ID.
 */
using System;
using System.Linq;

namespace VSTScan
{
    /// <summary>
    /// Contains basic information about a VST.
    /// </summary>
    public class BasicVSTInfo
    {
        /// <summary>
        /// Exposed only through UniqueID, which gives printable text, and UniqueIDValue, which
        /// gives the raw number.
        /// </summary>
        private UID UID;

        /// <summary>
        /// Returns 0 when the text isn't a decimal Int32, so both "abc" and "99999999999" give 0.
        /// Convert.ToInt32 also returns 0 for a null string.
        /// </summary>
        private int DoInt32ConvertWithExceptionHandling(string s)
        {
            int i = 0;
            try
            {
                i = Convert.ToInt32(s);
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
            return i;
        }

        /// <summary>
        /// The cast runs unchecked, so a negative count wraps: "-1" becomes 4294967295.
        /// </summary>
        private uint DoInt32ConvertAndUInt32CastWithExceptionHandling(string s)
        {
            int i = DoInt32ConvertWithExceptionHandling(s);
            uint u = 0;
            try
            {
                u = (uint)i;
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

        /// <summary>
        /// Parses the text as a byte, then treats any nonzero value as true. "1" and "2" give true
        /// and "0" gives false. Text that isn't numeric or lies outside 0 to 255, such as "true" or
        /// "256", also gives false.
        /// </summary>
        private bool DoBoolConvertWithExceptionHandling(string s)
        {
            byte b = 0;
            try
            {
                b = Convert.ToByte(s);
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

            bool i = false;
            try
            {
                i = Convert.ToBoolean(b);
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
            return i;
        }

        /// <summary>
        /// Contains basic information about a VST.
        /// </summary>
        public BasicVSTInfo(string PipeString)
        {
            const byte numParts = 12;
            // Fields are separated by the 0x19 control character. The indexes used below are the
            // wire order and must match what the sender writes.
            var pipeStringSplitted = PipeString.Split('\x19');
            // An empty trailing field still counts as a part, so twelve fields followed by a
            // separator make thirteen parts and are rejected.
            if (numParts != pipeStringSplitted.Length)
            {
                throw new ArgumentException(
                    $"The string argument for the 'BasicVSTInfo' constructor ('{PipeString}' "
                    + $"- received from the pipe) doesn't contain the expected {numParts} parts! "
                    + $"It has {pipeStringSplitted.Length} parts.",
                    nameof(PipeString));
            }
            // The ID arrives as a signed decimal and is stored unchanged in the UID overlay.
            this.UID = new UID(DoInt32ConvertWithExceptionHandling(pipeStringSplitted[0]));
            this.Version = DoInt32ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[1]);
            this.NumInputs = DoInt32ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[2]);
            this.NumOutputs = DoInt32ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[3]);
            this.NumParams = DoInt32ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[4]);
            this.NumPrograms = DoInt32ConvertAndUInt32CastWithExceptionHandling(pipeStringSplitted[5]);
            this.IsSynth = DoBoolConvertWithExceptionHandling(pipeStringSplitted[6]);
            this.HasEditor = DoBoolConvertWithExceptionHandling(pipeStringSplitted[7]);
            this.CanReplacing = DoBoolConvertWithExceptionHandling(pipeStringSplitted[8]);
            this.CanDoubleReplacing = DoBoolConvertWithExceptionHandling(pipeStringSplitted[9]);
            this.NoSoundInStop = DoBoolConvertWithExceptionHandling(pipeStringSplitted[10]);
            this.ProgramChunks = DoBoolConvertWithExceptionHandling(pipeStringSplitted[11]);
        }

        /// <summary>
        /// Contains basic information about a VST.
        /// </summary>
        public BasicVSTInfo(UInt32 version)
        {
            // Only the version, the fixed ID "VeZP" and HasEditor are set. Every count stays 0 and
            // every other flag stays false.
            this.Version = version;
            UID = new UID("VeZP");
            HasEditor = true;
        }
        
        /// <summary>
        /// Leaves out the six feature flags.
        /// </summary>
        public override string ToString()
        {
            return $"UniqueID: {UniqueID} - "
                + $"Version: {Version} - "
                + $"IsSynth: {IsSynth} - "
                + $"NumInputs: {NumInputs} - "
                + $"NumOutputs: '{NumOutputs}' - "
                + $"NumParams: {NumParams} - "
                + $"NumPrograms: '{NumPrograms}'";
        }

        // Properties

        /// <summary>
        /// The unique ID.
        /// </summary>
        public string UniqueID
        {
            get
            {
                // Computed on each call. Unprintable ID bytes show as substituted characters,
                // while UniqueIDValue keeps the exact number.
                return UID.AsPrintableAscii();
            }
        }

        /// <summary>
        /// The unique ID as 'Int32' value stored as a 'UInt32' value.
        /// </summary>
        public int UniqueIDValue
        {
            get
            {
                return UID.Value;
            }
        }

        /// <summary>
        /// The version.
        /// </summary>
        public UInt32 Version { get;  }

        /// <summary>
        /// The number of inputs.
        /// </summary>
        public UInt32 NumInputs { get;  }

        /// <summary>
        /// The number of outputs.
        /// </summary>
        public UInt32 NumOutputs { get;  }

        /// <summary>
        /// The number of parameters.
        /// </summary>
        public UInt32 NumParams { get;  }

        /// <summary>
        /// The number of programs.
        /// </summary>
        public UInt32 NumPrograms { get; }


        /// <summary>
        /// Is a VSTi.
        /// </summary>
        public bool IsSynth { get; }


        /// <summary>
        /// Has an editor, i.e. has a GUI.
        /// </summary>
        public bool HasEditor { get; }


        /// <summary>
        /// Can process 32 bit audio stream replacing, obsolete? in newer VSTs.
        /// </summary>
        public bool CanReplacing { get; }


        /// <summary>
        /// Can process 64 bit audio stream replacing.
        /// </summary>
        public bool CanDoubleReplacing { get; }


        /// <summary>
        /// Produces no sound at all when input is silence.
        /// </summary>
        public bool NoSoundInStop { get; }


        /// <summary>
        /// Programs are handled as chunks, whatever this means.
        /// </summary>
        public bool ProgramChunks { get; } 
    }
}
