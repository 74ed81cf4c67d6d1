/*
 * Groups the program's fixed values (build identity, license-check inputs, trial length and
 * service name) as compile-time constants, which the C# compiler copies into every place that uses
 * them.
 */
using System;

namespace DranoNix
{
    internal static class Build
    {
        public const string Version = "2.3.0";
        public const string Date = "2026-10-31";

        // ----- license crypto -----------------------------------------
        public const string PublicKeyHex =
            "bfe35341d7cb046c79bb1c536260481b5b20090ed1d0c69a03df318d16d33241";
        public const string KeyPrefix = "WM1";
        public const string Salt = "dranonix|";
        /// <summary>
        /// Trial length, counted in whole days.
        /// </summary>
        public const int    TrialDays = 14;

        public const string ServiceName = "DranoNixReceiver";
    }
}
