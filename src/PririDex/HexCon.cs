using System;

// Hexidecimal Conversion

namespace PririDex
{
    class HexCon
    {
        //Byte Array to hexidecimal string
        public static string ByteToString(byte[] InBytes)
        {
	        string OutString="";

	        foreach(byte b in InBytes)
		        OutString += String.Format("{0:X2}",b);

	        return OutString;
        }

        //Hexidecimal to Byte
        public static byte[]  StringToByte(string InString)
        {
            //Copy to array of bytes, two at a time
            int bytes = InString.Length / 2;

            byte[] OutData = new byte[bytes];

	        for (int i = 0; i < bytes; i++)
	        {
		        // A trailing odd character is ignored; text that is not hex makes Convert.ToByte
		        // throw.
		        OutData[i] = Convert.ToByte("0x" + InString.Substring(i * 2, 2), 16);
	        }
	        return OutData;
        }
    }
}
