/*
 * Extension helpers that turn raw readings into display values: a linearly scaled pressure, and an
 * integer angle rendered as a two-part division string or as a rounded hour count.
 */
using System;

namespace SeldeNex.Extensions
{
    public static class MeteoDataExtension
    {
        private readonly static ushort[] _converterSmall = [167, 333, 500, 667, 833];


        public static decimal GPAToMmRtSt(this decimal value)
        {
            // Zero and negative inputs give 0; otherwise the result is value times 0.75, so 1000
            // gives 750.
            if (value <= 0)
            {
                return 0;
            }

            //Формула Целься
            return (value * 0.75m); 
        }

        /// <summary>
        /// перие градусы потом минуты
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string AngleToGoniometerDivision(this int value)
        {
            try
            {
                int degree = value / 6;
                // The remainder indexes the fraction table, so 14 gives degree 2, remainder 2,
                // entry 333, and "2-33.3". A negative non-multiple of six gives a negative index,
                // which throws and is caught below.
                int min = (value % 6 == 0 ? 0 : _converterSmall[value - (degree * 6) - 1]);

                return $"{degree}-{(decimal)min / 10:N1}";
            }
            catch (Exception e)
            {

                return "-----.-";
            }
        }
        /// <summary>
        /// Чисто часы а не градусы
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string AngleToHour(this int value)
        {
            try
            {
                // N0 rounds and uses culture grouping, so 100 becomes 3.33 and prints "3".
                return (value / 30f).ToString("N0");
            }
            catch (Exception e)
            {
                
                return "0";
            }
        }
    }
}
