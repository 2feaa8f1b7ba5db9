using System;

namespace Ftdi
{
    /// <summary>
    /// Tato třída zapouzdřuje argumenty, které jsou dostupné pro device- při přijetí dat
    /// do driveru FTDI z COM portu
    /// </summary>
    public class DataReicevedEventArgs : EventArgs
    {
        public readonly byte[] reicevedData;

        public DataReicevedEventArgs(byte[] reicevedData)
        {
            // The stored field refers to the caller's array itself, so later changes to that array
            // are visible through the event args.
            this.reicevedData = reicevedData;
        }
    }
}
