using System;
using System.Globalization;

namespace LANNOTRA
{
    /// <summary>
    /// The module's AI alarm and DO requests. Each call returns 0 when done, else CIO's status,
    /// Refused or Malformed, and then leaves its ref values and arrays as they were.
    /// </summary>
    public static class AIProtocol
    {
        // the module answered "?"
        public const short Refused = 3;
        // the reply is not "!" and the hex words asked for
        public const short Malformed = 4;

        public static short GetMulti_AI_DOStatus(CIO io, ref CmdDebug cmd, ref short doMask, byte[] doBits)
        {
            short status = 0;
            ushort[] words = new ushort[1];
            status = Request(io, "$DI", words);
            if (status == 0)
            {
                doMask = (short)words[0];
                Protocol.toBinary(words[0], io.module.doCh, doBits);
            }
            return status;
        }

        /// <summary>
        /// doIndex -1 writes value as the mask of all outputs, else value 0 or 1 to that output.
        /// </summary>
        public static short SetAI_DOOutput(CIO io, ref CmdDebug cmd, short doIndex, short value)
        {
            if (doIndex < 0)
                return Request(io, "$DO" + ((ushort)value).ToString("X4"), new ushort[0]);
            return Request(io, "$DC" + doIndex.ToString("X2") + value, new ushort[0]);
        }

        public static short GetPower_Safe_AI(CIO io, ref CmdDebug cmd, ref ushort powerOn, ref ushort safe)
        {
            short status = 0;
            ushort[] words = new ushort[2];
            status = Request(io, "$PR", words);
            if (status == 0)
            {
                powerOn = words[0];
                safe = words[1];
            }
            return status;
        }

        public static short SetPower_Safe_AI(CIO io, ref CmdDebug cmd, ushort powerOn, ushort safe)
        {
            return Request(io, "$PW" + powerOn.ToString("X4") + safe.ToString("X4"), new ushort[0]);
        }

        /// <summary>
        /// The AI channels whose high and low alarms drive output doIndex.
        /// </summary>
        public static short GetAIAlarmDOCh_HiLo(CIO io, ref CmdDebug cmd, short doIndex, ref short hi, ref short lo, byte[] hiAICh, byte[] loAICh)
        {
            return GetHiLo(io, "$AM" + doIndex.ToString("X2"), ref hi, ref lo, hiAICh, loAICh);
        }

        /// <summary>
        /// The AI channels whose high and low alarms drive output doIndex and are on now.
        /// </summary>
        public static short GetAIAlarmON_HiLo(CIO io, ref CmdDebug cmd, short doIndex, ref short hi, ref short lo, byte[] hiAICh, byte[] loAICh)
        {
            return GetHiLo(io, "$AO" + doIndex.ToString("X2"), ref hi, ref lo, hiAICh, loAICh);
        }

        /// <summary>
        /// hilo 1 clears the high alarm's latch of aiChannel, 0 the low alarm's.
        /// </summary>
        public static short ClearAI_AlarmLatch(CIO io, ref CmdDebug cmd, short hilo, short aiChannel)
        {
            return Request(io, "$CL" + hilo + aiChannel.ToString("X2"), new ushort[0]);
        }

        static short GetHiLo(CIO io, string request, ref short hi, ref short lo, byte[] hiAICh, byte[] loAICh)
        {
            short status = 0;
            ushort[] words = new ushort[2];
            status = Request(io, request, words);
            if (status == 0)
            {
                hi = (short)words[0];
                lo = (short)words[1];
                Protocol.toBinary(words[0], io.module.aiCh, hiAICh);
                Protocol.toBinary(words[1], io.module.aiCh, loAICh);
            }
            return status;
        }

        // Sends the request; a good reply is "!" and then as many 4-digit hex words as words holds.
        static short Request(CIO io, string request, ushort[] words)
        {
            short status = 0;
            string reply = String.Empty;
            status = io.SendCommand(request, ref reply);
            if (status != 0)
                return status;
            if (reply == "?")
                return Refused;
            if (reply.Length != 1 + 4 * words.Length || reply[0] != '!')
                return Malformed;
            // words is the caller's own buffer, read only when the status is 0
            for (int i = 0; i < words.Length; i++)
            {
                if (!ushort.TryParse(reply.Substring(1 + 4 * i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out words[i]))
                    return Malformed;
            }
            return status;
        }
    }
}
