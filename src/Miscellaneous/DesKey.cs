/*
 * Holds the sixteen round subkeys of a DES key and runs one 8-byte block through the cipher with
 * them. Load derives the subkeys with a fresh DesBox, and each Encrypt or Decrypt call uses its
 * own DesBox, so calls share only m_keyInfo, which Load must fill first.
 */
namespace DeviceSDK.Miscellaneous
{
    /// <summary>
    ///   Des密钥操作类
    /// </summary>
	public class DesKey
	{
       //子密钥数组
		private byte [][] m_keyInfo = new byte[16][];

        public DesKey()
        {
            for (int i = 0; i < 16; i++) {m_keyInfo[i] = new byte[48]; }
        }
        public DesKey(byte [] oKey):this()
        {
            Load(oKey);
        }


        public void Load(byte[] oKey)
        {
            DesBox oDesBox = new DesBox();

            //byte[]转Int32
            oDesBox.ByteToBit(oKey);

            //反序置换
            oDesBox.Des_KP1();

            //计算子密钥
            for (byte i = 0; i < 16; i++)
            {
                //子密钥循环左移
                oDesBox.Des_KM();

                // The second shift runs on every round except 0, 1, 8 and 15, giving the DES
                // schedule of one position on those rounds and two elsewhere.
                if ((i > 1) && (i != 8) && (i != 15))
                {
                    oDesBox.Des_KM();
                }

                //子密钥置换
                oDesBox.Des_KP2(m_keyInfo[i]);
            }
        }
        
        //加密
        public byte [] Encrypt(byte[] pIn)
		{  
			DesBox oDesBox = new DesBox();

			//转换8字节byte数组到Int32数组
			oDesBox.ByteToBit(pIn);
			 
			//初始置换
			oDesBox.Des_IP();
			 
			//16轮交换置换
			for(byte i = 0;i < 16;i ++)
			{ 
				oDesBox.Des_E();
				oDesBox.Des_XR(m_keyInfo[i]);
				oDesBox.Des_S();
				oDesBox.Des_P();
				oDesBox.Des_XT(i);
			}
			
			//反转置换
			oDesBox.Des_UNIP();

			//转换Int32数组到8字节byte数组
			return oDesBox.BitToByte();
		}
		
		//解密
		public byte [] Decrypt(byte[] pIn)
		{
            DesBox oDesBox = new DesBox();

            //转换8字节byte数组到Int32数组
            oDesBox.ByteToBit(pIn);
			 
			//初始置换
            oDesBox.Des_IP();
             
			//16轮交换置换
            for(byte i = 0;i < 16;i ++)
			{ 
				oDesBox.Des_E();
				// Decryption repeats the encryption rounds with the subkeys in reverse order, 15
				// down to 0.
				oDesBox.Des_XR(m_keyInfo[15 - i]);
				oDesBox.Des_S();
				oDesBox.Des_P();
				oDesBox.Des_XT(i);
			}
			
			//反转置换
            oDesBox.Des_UNIP();
			
			//转换Int32数组到8字节byte数组
            return oDesBox.BitToByte();
		}
 	}
}
