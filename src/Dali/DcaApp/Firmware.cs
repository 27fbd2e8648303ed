/*
 * Holds a three-part firmware version, read from a 2- or 3-byte array, and gates features on Main
 * and Middle. An all-zero version counts as invalid, so the version-based checks fail for a
 * default value; Low never affects them.
 */
namespace Dali.DcaApp
{
    public struct Firmware
    {
        public void BuildFromArray(byte[] theData)
        {
            if (theData != null)
            {
                if (theData.Length == 3)
                {
                    Main = theData[0];
                    Middle = theData[1];
                    Low = theData[2];
                }
                else if (theData.Length == 2)
                {
                    // Two bytes pack 5 bits for Main, 5 for Middle and 6 for Low. For {0x11,
                    // 0x45}, Main = 2, Middle = 4 + 1 = 5 and Low = 5. Null or any other length
                    // leaves the fields unchanged.
                    Main = (byte)((theData[0] >> 3) & 0x1F);
                    Middle = (byte)(((theData[0] & 0x07) << 2) + ((theData[1] >> 6) & 0x03));
                    Low = (byte)(theData[1] & 0x3F);
                }
            }
        }

        public void Reset()
        {
            Main = Middle = Low = 0x00;
        }

        public bool IsValid
        {
            get
            {
                return Main != 0 || Middle != 0 || Low != 0;
            }
        }

        public bool HasTemplates
        {
            get
            {
                return true;
            }
        }

        public bool HasSceneKnxMap
        {
            get
            {
                return IsValid && (Main > 0 || (Main >= 0 && Middle >= 2));
            }
        }

        public bool HasSingleEcg
        {
            get
            {
                // True from version 2.2 upward: any Main above 2, or Main 2 with Middle at least
                // 2.
                return IsValid && (Main > 2 || (Main >= 2 && Middle >= 2));
            }
        }

        public bool HasGroupPreAssign
        {
            get
            {
                return IsValid && (Main > 1 || (Main >= 1 && Middle >= 4));
            }
        }

        private byte Main;
        private byte Middle;
        private byte Low;
    }
}
