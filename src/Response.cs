/*
 * Rebuilds a device response from the received packets in list order. The first packet's payload
 * starts with a little-endian error code and parameter length. The parameters continue from its
 * fifth byte through every later packet's payload.
 */
using System;
using System.Collections.Generic;

namespace DeviceSDK
{
    /// <summary>
    /// 响应
    /// </summary>
    public class Response
    {
        //包参数部分
        private UInt16 m_errCode;
        private byte[] m_params;


        public byte[] Params { get { return m_params; } }

        public short ParamsLen {
            get
            {
                if (m_params == null) { return 0; }

                return (short)m_params.Length;
            }
        }

        //itself
        public short FrameSize { get { return (short)(ParamsLen + 4); } }


        /// <summary>
        /// The setter keeps only the low 16 bits of the value.
        /// </summary>
        public int ErrorCode { get { return m_errCode; } set { m_errCode = (UInt16)value; } }

        //解析多个数据包转换为响应对象
        /// <summary>
        /// buff都是用来获取数据的
        /// 通道有两个buff，commbuff有一个src.
        /// 发射与接收是两个方向
        /// </summary>
        /// <param name="oPackets"></param>
        /// <returns></returns>
        public static Response CreateFromPackets(List<RawPacket> oPackets)
        {
            if (oPackets.Count == 0 || oPackets[0].Len < 4)
            {
                throw new DeviceException(DeviceException.ERRCODE_COMM_RESV);
            }

            Response oRsp = new Response();

            oRsp.ErrorCode = oPackets[0].Buffer[0] + oPackets[0].Buffer[1] * 256;
            int iParamsLen = oPackets[0].Buffer[2] + oPackets[0].Buffer[3] * 256;
            // Params is sized from the declared length, not from the bytes received: if the
            // packets carry fewer bytes the tail stays zero, and if they carry more, Array.Copy
            // throws.
            oRsp.m_params = new byte[iParamsLen];

            Array.Copy(oPackets[0].Buffer, 4, oRsp.m_params, 0, oPackets[0].Len - 4);

            // offset is the next free position in Params, advanced by each packet's Len.
            int offset = oPackets[0].Len - 4;

            for (int i = 1; i < oPackets.Count; i++)
            {
                Array.Copy(oPackets[i].Buffer, 0, oRsp.m_params, offset, oPackets[i].Len);
                offset += oPackets[i].Len;
            }

            return oRsp;
        }



    }
}
