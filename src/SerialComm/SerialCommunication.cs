/*
 * Drives a request/reply protocol with a panel over a serial port. Each command builds a packet
 * whose byte 0 is a command id, byte 1 a header length and the last header byte a CRC8 over the
 * bytes before it, with multi-byte fields little-endian. EncodeAndSendByte COBS-encodes and writes
 * the packet, then WaitPanelReplyAndDecode polls until a zero delimiter or timeout and decodes the
 * reply. Each command checks the reply's leading code, length and CRCs before reading any field,
 * and reports failure as zero, false or a fixed error byte rather than as an exception. No state
 * is shared besides constants, so each call is one complete exchange.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SerialComm
{
    class SerialCommunication
    {
        //COMMANDS INDEX
        private const byte CMD_GET_VERSION = 0x00;
        private const byte CMD_READ_MEMORY = 0x01;
        private const byte CMD_WRITE_MEMORY = 0x02;
        private const byte CMD_PERFORM_OPERATION = 0x03;
        private const byte CMD_GET_EVENT_LOG_INFO = 0x04;
        private const byte CMD_SET_DATETIME = 0x05;
        private const byte CMD_READ_REAL_TIME_STATUS = 0x06;

        //Panel operation requested
        public const byte COMM_CMD_OPER_VERIFY_PIN = 0x00;
        public const byte COMM_CMD_OPER_START_PROG = 0x01;
        public const byte COMM_CMD_OPER_STOP_PROG = 0x02;
        public const byte COMM_CMD_OPER_START_FW_UPDATE = 0x03;
        public const byte COMM_CMD_OPER_REBOOT = 0x04;
        public const byte COMM_CMD_OPER_REBOOT_REFLASH = 0x05;

        //Write memory result
        public const byte COMM_CMD_WRITE_RESULT_OK = 0x00;
        public const byte COMM_CMD_WRITE_RESULT_SESSION_CLOSED = 0xFF;
        public const byte COMM_CMD_WRITE_RESULT_CRC_ERROR = 0xFE;

        //Perform operation result
        public const byte COMM_CMD_OPER_RESULT_OK = 0x00;
        public const byte COMM_CMD_OPERATION_RESULT_UNNKOWN_ERROR = 0x33;
        public const byte COMM_CMD_OPERATION_RESULT_INVALID_PIN = 0xFF;
        public const byte COMM_CMD_OPERATION_RESULT_SESSION_OPEN = 0xFE;
        public const byte COMM_CMD_OPERATION_RESULT_SESSION_CLOSED = 0xFD;
        public const byte COMM_CMD_OPERATION_RESULT_NOT_SUPPORTED = 0xFC;
        public const byte COMM_CMD_OPERATION_RESULT_FW_UPDATE_OPEN = 0xFB;
        public const byte COMM_CMD_OPERATION_RESULT_LOCAL_PROGRAMMING = 0xFA;

        public enum OperationCodes : byte
        {
            GET_DBG_ACCESS = COMM_CMD_OPER_START_PROG,
            RESET_DEVICE = COMM_CMD_OPER_REBOOT
        }

        public enum OperationResults : byte
        {
            SUCCESS = COMM_CMD_OPER_RESULT_OK,
            SUCCESS_ALREADY = COMM_CMD_OPERATION_RESULT_SESSION_OPEN
        }

        //Internal memory address
        public const uint SPI_FLASH_FW_UPDATE_BASE_ADDRESS = 0x80F80000;

        public const uint FIRMWARE_START_ADDRESS = 0x10000;
        public const uint FIRMWARE_IMAGE_LENGTH = 0x6F840;
        /// <summary>
        /// A 64-byte build-info block in which the firmware version sits at byte 56 and a CRC at
        /// byte 60, leaving four bytes for each before the next field or the block end.
        /// </summary>
        public const uint BUILD_INFO_LENGTH = 64;
        public const uint BUILD_INFO_FW_VERSION_OFFSET = 56;
        public const uint BUILD_INFO_CRC_OFFSET = 60;

        public const uint SPI_FLASH_VOICE_MESSAGES_HEADER_ADDRESS = 0x80050000;
        public const uint SPI_FLASH_VOICE_MESSAGES_DATA_ADDRESS = 0x800510CC;
        public const uint SPI_FLASH_LANGUAGE_PACKAGE_ADDRESS = 0x80301000;

        public const uint SPI_FLASH_SERIAL_NUMBER_ADDRESS = 0x80000054;
        public const uint SPI_FLASH_RTC_COMPENSATION_ADDRESS = 0x80000058;

        /// <summary>
        /// Six bytes, matching the exact PIN length that PerformOperation requires before it sends
        /// anything; the array is public and writable, so any caller can change it for every later
        /// user.
        /// </summary>
        public static byte[] debugInstallerPIN = {0x30, 0x30, 0x30, 0x30, 0x30, 0x30};

        // COBS functions

        public static ushort CobsEncode(byte[] input, ushort length, ref byte[] output)
        {
            // Writes an encoded frame with no zero bytes inside it, then a trailing 0 as the
            // delimiter, and returns the full length including that delimiter. For input 11 00 22
            // the output is 02 11 02 22 00 and the return is 5. The caller's output must hold up
            // to length + length/254 + 2 bytes.
            ushort read_index = 0;
            // Slot 0 is reserved for the first group's code byte, so data starts at index 1;
            // code_index always points at the slot still waiting for its code.
            ushort write_index = 1;
            ushort code_index = 0;
            byte code = 1;

            while (read_index < length)
            {
                if (input[read_index] == 0)
                {
                    // A zero in the input is not copied: it ends the current group, and that
                    // group's code (the distance to the zero) is written back into the reserved
                    // slot, which also reserves the next slot.
                    output[code_index] = code;
                    code = 1;
                    code_index = write_index++;
                    read_index++;
                }
                else
                {
                    output[write_index++] = input[read_index++];
                    code++;

                    // A run of 254 non-zero bytes fills a group, so code 0xFF is written with no
                    // implied zero after it and a fresh group starts.
                    if (code == 0xFF)
                    {
                        output[code_index] = code;
                        code = 1;
                        code_index = write_index++;
                    }
                }
            }

            // Closes the last group, which may hold no data: for empty input the output is 01 00
            // and the return is 2.
            output[code_index] = code;

            output[write_index++] = 0;

            return write_index;
        }

        public static UInt16 CobsDecode(byte[] input, UInt16 length, ref byte[] output)
        {
            // Expects the frame as received, trailing delimiter included, and returns the decoded
            // byte count, or 0 when a code byte points past length. Trace for 03 11 22 00 with
            // length 4: code 3 copies 11 22 and appends a 0 because the end is not reached; the
            // delimiter is then read as a code 0 group that copies nothing; the final decrement
            // drops the appended 0, giving 2.
            ushort read_index = 0;
            ushort write_index = 0;

            while (read_index < length)
            {
                byte code = input[read_index];

                // Rejects a group that would run past the input; code 1 is exempt because it
                // carries no data bytes.
                if ((read_index + code > length) && (code != 1))
                {
                    return (0);
                }

                read_index++;

                for (byte i = 1; i < code; i++)
                {
                    output[write_index++] = input[read_index++];
                }
                // A group shorter than 0xFF stood for a following zero in the source, except when
                // it ends the input.
                if ((code != 0xFF) && (read_index != length))
                {
                    output[write_index++] = 0;
                }
            }

            // Removes the zero appended after the last real group before the delimiter, so the
            // count matches the original data length.
            if (write_index > 0)
            {
                write_index--;
            }

            return write_index;
        }

        public static bool EncodeAndSendByte(byte[] ToSend, UInt16 num, SerialPort Seriale)
        {
            bool ret;
            // The encoded frame is built in a fresh 64 KB buffer, enough for any length a ushort
            // can give.
            byte[] EncodedToSend = new byte[65536];

            try
            {
                if (!Seriale.IsOpen)
                {
                    Seriale.Open();
                }

                // Waits 100 ms on every send, opened just now or not, so each command costs at
                // least this delay.
                Thread.Sleep(100);

                num = CobsEncode(ToSend, num, ref EncodedToSend);

                Seriale.Write(EncodedToSend, 0, num);

                ret = true;
            }
            catch
            {
                ret = false;
            }

            return (ret);
        }

        public static UInt16 WaitPanelReplyAndDecode(ref byte[] output, SerialPort Seriale, UInt16 ms)
        {
            UInt16 num = 0;
            // Returns the decoded length, or 0 on timeout with nothing received, on a bad frame,
            // or on any exception, such as a decoded reply too long for the caller's output array.
            DateTime startTime = DateTime.Now;
            byte b;
            byte[] EncodedInput = new byte[65536];

            try
            {
                // Busy-polls rather than blocking: elapsed whole milliseconds are compared with
                // ms, and bytes are read one at a time only while some are pending.
                while ((DateTime.Now.Ticks - startTime.Ticks) / TimeSpan.TicksPerMillisecond < ms)
                {
                    if (Seriale.BytesToRead > 0)
                    {
                        b = Convert.ToByte(Seriale.ReadByte());

                        EncodedInput[num++] = b;

                        // The zero byte ends the frame and stays in the buffer, since CobsDecode
                        // expects the delimiter to be present. If the timeout hits first, whatever
                        // partial frame was collected is still decoded.
                        if (b == 0)
                        {
                            break;
                        }
                    }
                }

                num = CobsDecode(EncodedInput, num, ref output);

            }
            catch
            {
                num = 0;
            }

            return (num);
        }

        //COMMANDS

        public static int GetVersion(ref SerialPort serialPort, out String signature, out byte[] fwVersion, out byte[] bootVersion)
        {
            // Returns the decoded reply length when the reply passes its checks, otherwise 0; the
            // out values stay empty or zeroed on failure.
            byte[] cmd = new byte[20];
            byte[] data = new byte[40];
            int totalRec = 0;
            UInt16 pktLen;
            fwVersion = new byte[4];
            bootVersion = new byte[4];
            signature = "";

            // The request has no fields: id, length 3, CRC over the first two bytes.
            pktLen = 0x03;
            cmd[0] = CMD_GET_VERSION;
            cmd[1] = (byte)pktLen;
            cmd[2] = Crc.Crc8(cmd, (ushort)(pktLen - 1));

            if ((serialPort != null) && SerialCommunication.EncodeAndSendByte(cmd, pktLen, serialPort))
            {
                totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref data, serialPort, 2000);
            }

            // The reply must start with 0xFF, decode to at least 21 bytes and end with a CRC8 over
            // all the bytes before it.
            if (
                (totalRec >= 21) &&
                (data[0] == 0xFF)
                && (data[totalRec - 1] == Crc.Crc8(data, (ushort)(totalRec - 1)))
                )
            {
                //Decode the received packet
                signature = System.Text.Encoding.ASCII.GetString(data, 2, 10);
                // Layout read here: 10 ASCII signature bytes at offset 2, then four firmware
                // version bytes at 12 and four boot version bytes at 16.
                Array.Copy(data, 12, fwVersion, 0, 4);
                Array.Copy(data, 16, bootVersion, 0, 4); 

            }
            else
            {
                totalRec = 0;
            }

            return totalRec;
        }

        public static int ReadMemory(ref SerialPort serialPort, ref byte[] data, UInt32 index, UInt32 address, UInt16 count)
        {
            // Copies count bytes from the panel at address into data starting at index and returns
            // count, or 0 on any failure; a 2048-byte reply buffer limits count to 2038, because
            // the reply adds 10 bytes.
            byte[] cmd = new byte[2048];
            byte[] responseBuffer = new byte[2048];
            int totalRec = 0;
            UInt16 pktLen;

            int readCount = 0;

            // A 9-byte header: id, length, count as two little-endian bytes, address as four
            // little-endian bytes, then the header CRC.
            pktLen = 9;
            cmd[0] = CMD_READ_MEMORY;
            cmd[1] = (byte)pktLen;
            cmd[2] = Convert.ToByte(count & 0x00FF);
            cmd[3] = Convert.ToByte((count & 0xFF00) >> 8);
            cmd[4] = Convert.ToByte(address & 0x000000FF);
            cmd[5] = Convert.ToByte((address & 0x0000FF00) >> 8);
            cmd[6] = Convert.ToByte((address & 0x00FF0000) >> 16);
            cmd[7] = Convert.ToByte((address & 0xFF000000) >> 24);
            cmd[8] = Crc.Crc8(cmd, (UInt16)(pktLen - 1));

            if ((serialPort != null) && SerialCommunication.EncodeAndSendByte(cmd, pktLen, serialPort))
            {
                totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref responseBuffer, serialPort, 2000);
            }

            // The reply echoes a 9-byte header starting 0xFE, then count data bytes, then a CRC
            // over those data bytes. For count 16 the decoded length must be exactly 9 + 16 + 1 =
            // 26.
            if (
                (totalRec == (pktLen + count + 1))
                && (responseBuffer[0] == 0xFE)
                //Check data packet
                && (responseBuffer[pktLen - 1] == Crc.Crc8(responseBuffer, (UInt16)(pktLen - 1)))
                //Check data CRC
                && (responseBuffer[totalRec - 1] == Crc.Crc8(responseBuffer, count, pktLen))
                )
            {
                // data must already have room for count bytes from index.
                Array.Copy(responseBuffer, pktLen, data, index, count);
                readCount = count;
            }

            return readCount;
        }

        public static bool WriteMemory(ref SerialPort serialPort, byte[] data, UInt32 index, UInt32 address, UInt16 count)
        {
            // Sends the same 9-byte header as ReadMemory followed by count bytes taken from data
            // at index and a CRC over them, so count is limited to 2038 by the 2048-byte command
            // buffer. Returns true only for an exact 4-byte acknowledgement carrying the OK
            // result.
            byte[] cmd = new byte[2048];
            byte[] responseBuffer = new byte[2048];
            int totalRec = 0;
            int i;
            UInt16 pktLen;

            bool ret = false;

            pktLen = 9;
            cmd[0] = CMD_WRITE_MEMORY;
            cmd[1] = (byte)pktLen;
            cmd[2] = Convert.ToByte(count & 0x00FF);
            cmd[3] = Convert.ToByte((count & 0xFF00) >> 8);
            cmd[4] = Convert.ToByte(address & 0x000000FF);
            cmd[5] = Convert.ToByte((address & 0x0000FF00) >> 8);
            cmd[6] = Convert.ToByte((address & 0x00FF0000) >> 16);
            cmd[7] = Convert.ToByte((address & 0xFF000000) >> 24);
            cmd[8] = Crc.Crc8(cmd, (UInt16)(pktLen - 1));

            for (i = 0; i < count; i++)
            {
                cmd[i + pktLen] = data[i + index];
            }

            // The three-argument Crc8 call is passed count and the offset pktLen, the same form
            // ReadMemory uses to check the data bytes of its reply.
            cmd[pktLen + count] = Crc.Crc8(cmd, count, pktLen);

            if (serialPort != null)
            {
                // The total sent is header + data + CRC; for count 16 that is 26 bytes before COBS
                // encoding.
                if (SerialCommunication.EncodeAndSendByte(cmd, Convert.ToUInt16((pktLen + count + 1)), serialPort))
                {
                    totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref responseBuffer, serialPort, 2000);
                }

                // A session-closed or CRC-error result gives the same false as a timeout; the
                // result byte is not returned.
                if (
                    (totalRec == 4)
                    && (responseBuffer[0] == 0xFD)
                    && (responseBuffer[1] == 0x04)
                    && (responseBuffer[2] == COMM_CMD_WRITE_RESULT_OK)
                    && (responseBuffer[3] == Crc.Crc8(responseBuffer, 3))
                    )
                {
                    ret = true;
                }
            }

            return ret;
        }

        public static byte PerformOperation(ref SerialPort serialPort, byte operation, byte[] pin)
        {
            // Returns the panel's result byte, which callers compare with the COMM_CMD_OPER_RESULT
            // and COMM_CMD_OPERATION_RESULT values, or the unknown-error value when the PIN is not
            // six bytes or no valid reply arrives.
            byte[] cmd = new byte[20];
            byte[] responseBuffer = new byte[20];
            int totalRec = 0;
            UInt16 pktLen;

            byte ret = COMM_CMD_OPERATION_RESULT_UNNKOWN_ERROR;

            if (pin.Length == 6)
            {
                // Ten bytes: id, length, operation code, six PIN bytes, CRC.
                pktLen = 3 + 6 + 1;
                cmd[0] = CMD_PERFORM_OPERATION;
                cmd[1] = (byte)pktLen;
                cmd[2] = operation;

                Array.Copy(pin, 0, cmd, 3, pin.Length);

                cmd[3 + 6] = Crc.Crc8(cmd, (UInt16)(pktLen - 1));

                if (serialPort != null)
                {
                    if (SerialCommunication.EncodeAndSendByte(cmd, pktLen, serialPort))
                    {
                        totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref responseBuffer, serialPort, 2000);
                    }

                    pktLen = 4;
                    // The reply is 0xFC, length 4, result, CRC; a longer decoded reply is still
                    // accepted as long as its first four bytes check out.
                    if ((totalRec >= pktLen) && (responseBuffer[0] == 0xFC) && (responseBuffer[1] == pktLen)
                        && (responseBuffer[pktLen - 1] == Crc.Crc8(responseBuffer, (UInt16)(pktLen - 1))))
                    {
                        ret = responseBuffer[2];
                    }
                }
            }

            return ret;
        }

        public static bool GetEventLogInfo(ref SerialPort serialPort, out UInt32 count, out UInt32 first, out UInt32 last)
        {
            // Returns true and fills count, first and last only when a valid 15-byte reply
            // arrives; all three stay 0 otherwise.
            byte[] cmd = new byte[20];
            byte[] responseBuffer = new byte[20];
            int totalRec = 0;
            UInt16 pktLen;
            bool ret = false;

            count = 0; first = 0; last = 0;

            pktLen = 3;
            cmd[0] = CMD_GET_EVENT_LOG_INFO;
            cmd[1] = (byte)pktLen;
            cmd[2] = Crc.Crc8(cmd, (UInt16)(pktLen - 1));

            if (serialPort != null)
            {
                // From here pktLen is the expected reply length: a 3-byte frame plus three
                // little-endian UInt32 values. The request goes out with its own length, byte 1.
                pktLen = 12 + 3;
                if ((SerialCommunication.EncodeAndSendByte(cmd, cmd[1], serialPort)))
                {
                    totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref responseBuffer, serialPort, 2000);
                }

                if (
                    (totalRec >= pktLen)
                    && (responseBuffer[0] == 0xFB) && (responseBuffer[1] == pktLen)
                    && (responseBuffer[pktLen - 1] == Crc.Crc8(responseBuffer, (UInt16)(pktLen - 1)))
                    )
                {
                    // BitConverter reads in host byte order, so these values match the
                    // little-endian fields on little-endian machines.
                    count = BitConverter.ToUInt32(responseBuffer, 2);
                    first = BitConverter.ToUInt32(responseBuffer, 6);
                    last = BitConverter.ToUInt32(responseBuffer, 10);
                    ret = true;
                }
            }

            return ret;
        }

        public static byte SetDateTimeCommand(ref SerialPort serialPort, UInt32 timestamp)
        {
            // Sends a four-byte little-endian timestamp and returns the panel's result byte, or
            // 0xFF when no valid reply arrives.
            byte[] cmd = new byte[20];
            byte[] responseBuffer = new byte[20];
            int totalRec = 0;
            UInt16 pktLen;

            byte ret = 0xFF;

            pktLen = 4 + 3;
            cmd[0] = CMD_SET_DATETIME;
            cmd[1] = (byte)pktLen;
            cmd[2] = Convert.ToByte(timestamp & 0x000000FF);
            cmd[3] = Convert.ToByte((timestamp & 0x0000FF00) >> 8);
            cmd[4] = Convert.ToByte((timestamp & 0x00FF0000) >> 16);
            cmd[5] = Convert.ToByte((timestamp & 0xFF000000) >> 24);
            cmd[6] = Crc.Crc8(cmd, (UInt16)(pktLen - 1));

            if (serialPort != null)
            {
                if (SerialCommunication.EncodeAndSendByte(cmd, pktLen, serialPort))
                {
                    totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref responseBuffer, serialPort, 2000);
                }

                pktLen = 4;
                // The reply is 0xFA, length 4, result, CRC.
                if ((totalRec >= pktLen) 
                    && (responseBuffer[0] == 0xFA) && (responseBuffer[1] == pktLen)
                    && (responseBuffer[pktLen - 1] == Crc.Crc8(responseBuffer, (UInt16)(pktLen - 1)))
                    )
                {
                    ret = responseBuffer[2];
                }
            }

            return ret;
        }

        public static int ReadRealTimeStatus(ref SerialPort serialPort, ref byte[] data)
        {
            // Copies the status payload into data from index 0 and returns its length, or 0 on any
            // failure or an empty payload; data must have room for the payload.
            byte[] cmd = new byte[20];
            byte[] responseBuffer = new byte[2048];
            int totalRec = 0;
            UInt16 pktLen, dataLen;

            int readCount = 0;

            pktLen = 3;
            cmd[0] = CMD_READ_REAL_TIME_STATUS;
            cmd[1] = (byte)pktLen;
            cmd[2] = Crc.Crc8(cmd, (UInt16)(pktLen - 1));

            if ((serialPort != null) && SerialCommunication.EncodeAndSendByte(cmd, pktLen, serialPort))
            {
                totalRec = SerialCommunication.WaitPanelReplyAndDecode(ref responseBuffer, serialPort, 2000);
            }

            // The reply header is 5 bytes: 0xF9, length 5, payload length as a UInt16 at offset 2,
            // then the header CRC.
            pktLen = 5;
            if (
                (totalRec >= pktLen)
                && (responseBuffer[0] == 0xF9)
                && (responseBuffer[1] == pktLen)
                //Check data packet
                && (responseBuffer[pktLen - 1] == Crc.Crc8(responseBuffer, (UInt16)(pktLen - 1)))
                )
            {
                //Get data len
                dataLen = BitConverter.ToUInt16(responseBuffer, 2);
                // The decoded length must equal header + payload + data CRC exactly: a 10-byte
                // payload needs 5 + 10 + 1 = 16.
                if (
                    ( dataLen > 0 )
                    && (totalRec == (pktLen + dataLen + 1))
                    //Check data CRC
                    && (responseBuffer[totalRec - 1] == Crc.Crc8(responseBuffer, dataLen, pktLen))
                    )
                {
                    Array.Copy(responseBuffer, pktLen, data, 0, dataLen);
                    readCount = dataLen;
                }
            }

            return readCount;
        }
    }
}
