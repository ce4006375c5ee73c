/*
 * Converts between one packed 32-bit value and six separate treasury fields. The constructor masks
 * each field's bit range and shifts it down to bit 0. ToInt shifts each field back into place and
 * adds the parts together. Bit 17 is neither read nor written.
 */
using System;

namespace PANEOverseerFixes
{
    /// <summary>
    /// What was packed:
    /// Bit  0 - 15  (16 bits) -> LastYearTribute 65535 max
    /// Bit 16       (1 bit)   -> TributeNotPaidLastYear (0// 1)
    /// Bit 18 - 20  (3 bits)  -> LastProsperityRatingAdvice
    /// Bit 21 - 23  (3 bits)  -> LastKingdomRatingFallCause
    /// Bit 24 - 29  (6 bits)  -> MonthsInDebt (max 63)
    /// Bit 30 - 31  (2 bits)  -> TributeNotPaidTotalYears (max 3[0 ,1, 2, 3])
    /// </summary>
    public class TreasuryAdditionalData
    {
        public UInt32 LastYearTribute;
        public bool TributeNotPaidLastYear;
        public UInt32 TributeNotPaidTotalYears;
        public UInt32 MonthsInDebt;
        public UInt32 LastKingdomRatingFallCause;
        public UInt32 LastProsperityRatingAdvice;

        /// <summary>
        /// Each mask selects one field's bits, and the matching shift moves them to or from bit 0.
        /// For example, MonthsInDebt 5 packs as 5 &lt;&lt; 24 = 0x05000000.
        /// </summary>
        private const UInt32 LastYearTributeBitMask = 0b11111111_11111111;
        private const UInt32 TributeNotPaidLastYearBitMask = 0b1_00000000_00000000;
        private const UInt32 TributeNotPaidTotalYearsBitMask = 0b11_000000_00000000_00000000_00000000u;
        private const Int32 TributeNotPaidTotalYearsBitShift = 30;
        private const UInt32 MonthsInDebtBitMask = 0b111111_00000000_00000000_00000000u;
        private const Int32 MonthsInDebtBitShift = 24;
        private const UInt32 LastKingdomRatingFallCauseBitMask = 0b111_00000000_00000000_00000u;
        private const Int32 LastKingdomRatingFallCauseBitShift = 21;
        private const UInt32 LastProsperityRatingAdviceBitMask = 0b111_00_00000000_00000000u;
        private const Int32 LastProsperityRatingAdviceBitShift = 18;


        public TreasuryAdditionalData(UInt32 bitValue)
        {
            LastYearTribute = bitValue & LastYearTributeBitMask;
            // No shift is needed here, because any non-zero result means bit 16 is set.
            TributeNotPaidLastYear = (bitValue & TributeNotPaidLastYearBitMask) != 0;
            // If the top two bits are both set, the value is 0xC0000000 >> 30 = 3.
            TributeNotPaidTotalYears = (bitValue & TributeNotPaidTotalYearsBitMask) >> TributeNotPaidTotalYearsBitShift;
            MonthsInDebt = (bitValue & MonthsInDebtBitMask) >> MonthsInDebtBitShift;
            LastKingdomRatingFallCause = (bitValue & LastKingdomRatingFallCauseBitMask) >> LastKingdomRatingFallCauseBitShift;
            LastProsperityRatingAdvice = (bitValue & LastProsperityRatingAdviceBitMask) >> LastProsperityRatingAdviceBitShift;
        }

        /// <summary>
        /// Addition gives the same result as bitwise OR only while each field fits its width,
        /// because the sum does not mask. For example, MonthsInDebt above 63 or LastYearTribute
        /// above 65535 carries into the next field's bits.
        /// </summary>
        public UInt32 ToInt()
        {
            return LastYearTribute
                + (UInt32)(TributeNotPaidLastYear ? (1 << 16) : 0)
                + (TributeNotPaidTotalYears << TributeNotPaidTotalYearsBitShift)
                + (MonthsInDebt << MonthsInDebtBitShift)
                + (LastKingdomRatingFallCause << LastKingdomRatingFallCauseBitShift)
                + (LastProsperityRatingAdvice << LastProsperityRatingAdviceBitShift);
        }
    }
}
