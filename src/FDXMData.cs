/*
 * Holds one FDX-M record of eight data bytes and a three-byte trailer, and converts it to and from
 * a 128-bit stream. Data bytes 0 to 4 hold the national code, either as a 40-bit little-endian
 * number or as five raw bytes shown in hex; bytes 5 to 7 hold up to three country characters.
 * Trailer byte 0 is the mode: HEXMODE picks the code form, and CRYPTMODE encrypts the data bytes
 * with one of two static keys chosen by trailer byte 2.
 */
using DeviceSDK.Miscellaneous;
using System;
using System.Collections;

namespace DeviceSDK
{
    /// <summary>
    /// FDX-M 数据类
    /// </summary>
    public class FDXMData
    {
        public const byte CRYPTMODE = 1;
        public const byte HEXMODE = 128;

        //数据，最低位 0 1 2 3 4 5 6 7 8 9 10 11   最高位
        //      01 23 45 67 89 AB CD EF 11 20 30 03 nn nn ed ed    nn:国家码  ed:扩展字段
        private byte[] m_data = new byte[8];

        /// <summary>
        /// Defaults to mode 0 (decimal, unencrypted) with key selector 1; every code accessor
        /// checks the mode byte, so it must be set before a code is written.
        /// </summary>
        private byte[] m_trailer = new byte[] { 0, 0, 0x01 };

        public byte CodeMode
        {
            get
            {
                return m_trailer[0];
            }
        }

        public string Country
        {
            get
            {
                string CountryString = "";
                // Characters are read until the first zero byte, so a country stored as 'A', 'B',
                // 0 reads back as "AB".
                if (m_data[5] != 0)
                {
                    CountryString += (char)m_data[5];
                }
                else
                {
                    return CountryString;
                }

                if (m_data[6] != 0)
                {
                    CountryString += (char)m_data[6];
                }
                else
                {
                    return CountryString;
                }

                if (m_data[7] != 0)
                {
                    CountryString += (char)m_data[7];
                }
                else
                {
                    return CountryString;
                }

                return CountryString;
            }
            set
            {
                // Bytes are cleared first so a shorter name leaves no old characters; only the
                // first three characters are kept, each cut to its low eight bits.
                m_data[5] = m_data[6] = m_data[7] = 0x00;
                for (int i = 0; i < value.Length && i < 3; i++)
                {
                    m_data[i + 5] = (byte)value[i];
                }
            }
        }

        public UInt64 DigitCode
        {
            get
            {
                if ((CodeMode & HEXMODE) != 0)
                {
                    throw new Exception("CODE MODE ERROR!");
                }
                // Reassembles the 40-bit little-endian code: 1234567890 (0x499602D2) is stored as
                // D2 02 96 49 00, and the setter below drops any bits above bit 39.
                return m_data[0]
                    + ((UInt64)m_data[1] << 8)
                    + ((UInt64)m_data[2] << 16)
                    + ((UInt64)m_data[3] << 24)
                    + ((UInt64)m_data[4] << 32);
            }
            set
            {
                if ((CodeMode & HEXMODE) != 0)
                {
                    throw new Exception("CODE MODE ERROR!");
                }
                m_data[0] = (byte)(value);
                m_data[1] = (byte)(value >> 8);
                m_data[2] = (byte)(value >> 16);
                m_data[3] = (byte)(value >> 24);
                m_data[4] = (byte)(value >> 32);
            }
        }

        public string HexCode
        {
            get
            {
                if ((CodeMode & HEXMODE) == 0)
                {
                    throw new Exception("CODE MODE ERROR!");
                }
                return Assistant.ToHexString(m_data, 0, 5);
            }
            set
            {
                if ((CodeMode & HEXMODE) == 0)
                {
                    throw new Exception("CODE MODE ERROR!");
                }
                Array.Copy(Assistant.HexToBytes(value), m_data, 5);
            }
        }

        public byte[] Trailer { get { return m_trailer; } }

        public byte[] Data { get { return m_data; } }

        /// <summary>
        /// Shared by all instances and loaded once in the static constructor; trailer byte 2 value
        /// 1 selects the first key and 2 the second.
        /// </summary>
        private static DesKey _desKey1 = null;
        private static DesKey _desKey2 = null;

        static FDXMData()
        {
            byte[] Key1 = new byte[]
            { 
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            _desKey1 = new DesKey();

            _desKey1.Load(Key1);


            byte[] Key2 = new byte[]{
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            _desKey2 = new DesKey();

            _desKey2.Load(Key2);
        }

        public FDXMData()
        {
        }


        /// <summary>
        /// The trailer is copied before the code is set because the Country, DigitCode and HexCode
        /// setters read the mode from it; a non-null bytTrailer needs at least three bytes.
        /// </summary>
        public FDXMData(string country, string nationalCode, byte[] bytTrailer)
        {
            if(bytTrailer != null)
            {
                m_trailer[0] = bytTrailer[0];
                m_trailer[1] = bytTrailer[1];
                m_trailer[2] = bytTrailer[2];
            }
            Country = country;
            if ((CodeMode & HEXMODE) != 0)
            {
                HexCode = nationalCode;
            }
            else
            {
                // In decimal mode the string is parsed as an unsigned integer, so non-digit text
                // throws from UInt64.Parse.
                DigitCode = UInt64.Parse(nationalCode);
            }
        }

        public FDXMData(string country, UInt64 nationalCode, byte[] bytTrailer)
        {
            if (bytTrailer != null)
            {
                m_trailer[0] = bytTrailer[0];
                m_trailer[1] = bytTrailer[1];
                m_trailer[2] = bytTrailer[2];
            }
            Country = country;
            // Throws if the supplied trailer has HEXMODE set, since DigitCode rejects that mode.
            DigitCode = nationalCode;
        }

        public FDXMData(string country, byte[] nationalCode,byte[] bytTrailer)
        {
            if (bytTrailer != null)
            {
                m_trailer[0] = bytTrailer[0];
                m_trailer[1] = bytTrailer[1];
                m_trailer[2] = bytTrailer[2];
            }
            Country = country;
            // Copies the five code bytes directly, without the mode check the setters apply.
            Array.Copy(nationalCode, m_data, 5);
        }

        /// <summary>
        /// 不包含Trailer
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if ((CodeMode & HEXMODE) == 0)
            {
              // Decimal mode pads the code to twelve digits: country "ABC" with code 1234567890
              // gives "ABC001234567890".
              return String.Format("{0}{1:d12}", Country, DigitCode);
            }
            else
            {
                return String.Format("{0}{1}", Country, HexCode);
            }
        }

        /// <summary>
        /// 序列化 这个库雷同的数据
        /// </summary>
        /// <returns></returns>
        public BitArray CreateFDXM()
        {
            BitArray FDXMStream = new BitArray(8 * 16);
            byte[] plainData = new byte[8 + 3 + sizeof(Int16)];

            // In crypt mode, a key selector other than 1 or 2 encrypts nothing, so the eight data
            // bytes stay zero in the stream.
            if ((CodeMode & CRYPTMODE) != 0)
            {
                //加密数据
                if (m_trailer[2] == 0x01)
                {
                    Array.Copy(_desKey1.Encrypt(m_data), plainData, 8);
                }
                else if (m_trailer[2] == 0x02)
                {
                    Array.Copy(_desKey2.Encrypt(m_data), plainData, 8);
                }
            }
            else
            {
                Array.Copy(m_data, plainData, 8);
            }

            //列队数据
            plainData[8] = m_trailer[0];
            plainData[9] = m_trailer[1];
            plainData[10] = m_trailer[2];

            //生成校验码
            int nCrc = Assistant.GetCrc16L(plainData, 0, 8 + 3);
            plainData[11] = (byte)(nCrc);
            plainData[12] = (byte)(nCrc >> 8);

            FDXMStream.SetAll(false);
            // Bits 0 to 9 stay zero and bit 10 is one, forming the header that the BitArray parser
            // looks for.
            FDXMStream[11 - 1] = true;
            int i, j;

            int index = 11;
            // Each byte goes out lowest bit first, followed by a one stop bit, 9 bits per byte; 11
            // header bits plus 13 x 9 = 117 payload bits fill the 128-bit stream exactly.
            for (i = 0; i < (8 + 3 + sizeof(Int16)); i++)
            {
                for (j = 0; j < 8; j++)
                {
                    if ((plainData[i] & (1 << j)) != 0)
                    {
                        FDXMStream[index] = true;
                    }
                    index++;
                }
                FDXMStream[index++] = true;
            }
            return FDXMStream;
        }


        /// <summary>
        /// 解析133K数据流
        /// </summary>
        /// <param name="bytRaw"></param>
        /// <returns></returns>
        public static FDXMData ParseFDXM(byte[] bytRaw, bool bCrypt)
        {
            FDXMData oData = new FDXMData();

            if (bCrypt)
            {
                //加密数据
                if ((bytRaw[8] & 0x01) != 0)
                {
                    if (bytRaw[10] == 0x01)
                    {
                        Array.Copy(_desKey1.Decrypt(bytRaw), oData.m_data, 8);
                    }
                    else if (bytRaw[10] == 0x02)
                    {
                        Array.Copy(_desKey2.Decrypt(bytRaw), oData.m_data, 8);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    Array.Copy(bytRaw, 0, oData.m_data, 0, 8);
                }
            }
            else
            {
                Array.Copy(bytRaw, 0, oData.m_data, 0, 8);
            }
            
            //列队数据
            Array.Copy(bytRaw, 8, oData.m_trailer, 0, 3);

            return oData;
        }

        /// <summary>
        /// 解析133K数据流
        /// </summary>
        /// <param name="oBits"></param>
        /// <returns></returns>
        public static FDXMData ParseFDXM(BitArray oBits,bool bCrypt)
        {
            byte[] bytTmp = new byte[8 + 3 + sizeof(Int16)];
            int j;
            int iIndex = -1;
            int LeadCount = 0;
            int k;

            // The scan wraps 10 bits past the end so a header that straddles the end of the
            // captured ring can still be found.
            for (j = 0; j < oBits.Length + 10; j++)
            {
                // LeadCount counts consecutive zeros; a one ends the header only when exactly ten
                // zeros came before it, and any other run restarts the count.
                if (oBits[j % oBits.Length])
                {
                    if (LeadCount == 10)
                    {
                        iIndex = j + 1;
                        break;
                    }
                    LeadCount = 0;
                }
                else
                {
                    LeadCount++;
                }
            }
            if (iIndex < 0)
            {
                return null;
            }//未找到起始码

            Array.Clear(bytTmp, 0, bytTmp.Length);
            for (j = 0; j < (8 + 3 + sizeof(Int16)); j++)
            {
                for (k = 0; k < 8; k++)
                {
                    if (oBits[iIndex % oBits.Length])
                    {
                        bytTmp[(j * 8 + k) / 8] |= (byte)(1 << ((j * 8 + k) % 8));
                    }
                    iIndex++;
                }
                // After each byte the next bit must be a one stop bit, or the record is rejected.
                if (!oBits[iIndex % oBits.Length])
                {
                    return null;
                }   //未找到停止位
                iIndex++;
            }

            //生成校验码
            int nCrc1 = Assistant.GetCrc16L(bytTmp, 0, 8 + 3);
            // The stored CRC is read little-endian and must match the one computed over the first
            // eleven bytes.
            int nCrc2 = bytTmp[8 + 3] + bytTmp[8 + 3 + 1] * 256;

            if (nCrc1 != nCrc2) { return null; }  //CRC未通过
            try
            {
                // Any exception from the byte parse is turned into null, so callers see only null
                // for a bad record.
                return ParseFDXM(bytTmp, bCrypt);
            }
            catch (System.Exception)
            { 
                return null; 
            }
        }
    }
}
