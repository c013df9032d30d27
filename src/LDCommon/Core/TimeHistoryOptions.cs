using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public static class TimeHistoryOptions
    {
        // Bit n of the 96 bits THFlags1 | THFlags2 << 32 | THFlags3 << 64 selects item n + 1, and the selected items
        // follow one another in item order in each record. Item 33 (THFlags2 bit 0) is the 1/1 octave spectrum
        // (FullOctaveBins values), item 34 (THFlags2 bit 1) the 1/3 octave spectrum (ThirdOctaveBins values),
        // item 35 (THFlags2 bit 2) one FFT value; every other item is one level.
        public const int NumItems = 96;
        public const int FullOctaveItem = 33;
        public const int ThirdOctaveItem = 34;
        public const int FftItem = 35;

        public static bool IsSelected(TimeHistoryManager mngr, int item)
        {
            if ((item < 1) || (item > NumItems))
            {
                return false;
            }

            int bit = item - 1;
            uint flags = bit < 32 ? mngr.THFlags1 : (bit < 64 ? mngr.THFlags2 : mngr.THFlags3);
            return ((flags >> (bit % 32)) & 1u) != 0;
        }

        // The item number of the n-th (1-based) selected item, 0 when fewer are selected.
        public static int GetSelectionIndex(SlmRecord rec, int n)
        {
            int count = 0;
            for (int item = 1; item <= NumItems; ++item)
            {
                if (IsSelected(rec.THMngr, item) && (++count == n))
                {
                    return item;
                }
            }
            return 0;
        }

        public static THOptionType GetTHOptionType(int item)
        {
            switch (item)
            {
                case FullOctaveItem:
                    return THOptionType.ONE_SEC_OBA;
                case ThirdOctaveItem:
                    return THOptionType.ONE_THIRD_SEC_OBA;
                case FftItem:
                    return THOptionType.FFT_FLOAT;
                default:
                    return THOptionType.REALTIME_FLOAT;
            }
        }
    }
}
