namespace Dali.DcaApp
{
    public struct Firmware
    {
        public void buildFromArray(byte[] TheData)
        {
            if (TheData != null)
            {
                if (TheData.Length == 3)
                {
                    Main = (byte)(TheData[0] & 0xFF);
                    Middle = (byte)(TheData[1] & 0xFF);
                    Low = (byte)(TheData[2] & 0xFF);
                }
                else if (TheData.Length == 2)
                {
                    Main = (byte)((TheData[0] >> 3) & 0x1F);
                    Middle = (byte)(((TheData[0] & 0x07) << 2) + ((TheData[1] >> 6) & 0x03));
                    Low = (byte)(TheData[1] & 0x3F);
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
                return IsValid && (Main > 0 || (Main >= 0 && !(Middle < 2)));
            }
        }

        public bool HasSingleEcg
        {
            get
            {
                return IsValid && (Main > 2 || (Main >= 2 && !(Middle < 2)));
            }
        }

        public bool HasGroupPreAssign
        {
            get
            {
                return IsValid && (Main > 1 || (Main >= 1 && !(Middle < 4)));
            }
        }

        private byte Main;
        private byte Middle;
        private byte Low;
    }
}
