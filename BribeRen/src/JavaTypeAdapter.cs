using System;

namespace BribeRen
{
    public class JavaTypeAdapter
    {
        /// <summary>
        /// Dividing by 0.0001 turns milliseconds into 100 ns ticks through a double, e.g. 1500 ms
        /// becomes 15,000,000 ticks.
        /// </summary>
        public static DateTime GetDateTime(long javaMilliseconds)
        {
            // Java Epoch is January 1st 1970, midnight UTC
            DateTime javaBaseDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Add milliseconds to base time, and give the instant in local time, as DateTime.Now
            return new DateTime((long)(javaBaseDate.Ticks + javaMilliseconds / 0.0001), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
