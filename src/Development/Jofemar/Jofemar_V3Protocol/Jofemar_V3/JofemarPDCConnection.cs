/*
 * Keeps a table of 100 coils, each mapped to a tray and channel byte pair, and saves it per device
 * address as a text file in the working directory. The constructor fills in defaults first, then
 * replaces entries with any "coil tray channel" lines read from the file. UpdateControlMap changes
 * one entry and then rewrites the whole file.
 */
using System.IO;
using System.Linq;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// The coil map of one Jofemar machine, saved as a text file in the working directory.
    /// </summary>
    public class JofemarPDCConnection
    {
        const int MapSize = 100;

        readonly string _mapFile;

        public byte[][] Map { get; set; }

        public JofemarPDCConnection(byte deviceAddress, string platformName)
        {
            // The address is formatted as two-digit uppercase hex, so address 10 gives
            // JofemarMap_0A.txt.
            _mapFile = string.Format("JofemarMap_{0:X2}.txt", deviceAddress);
            Map = new byte[MapSize][];
            for (int coil = 0; coil < MapSize; coil++)
                Map[coil] = new[] { (byte)(coil / 10), (byte)(coil % 10) };

            if (!File.Exists(_mapFile))
                return;
            foreach (string line in File.ReadAllLines(_mapFile))
            {
                string[] fields = line.Split(' ');
                Map[int.Parse(fields[0])] = new[] { byte.Parse(fields[1]), byte.Parse(fields[2]) };
            }
        }

        public void UpdateControlMap(int index, byte tray, byte channel)
        {
            Map[index] = new[] { tray, channel };
            WriteControlMap();
        }

        public void WriteControlMap()
        {
            // Range(1, 99) writes coils 1 through 99, so coil 0 is never saved and keeps its
            // default when the file is reloaded.
            File.WriteAllLines(_mapFile, Enumerable.Range(1, MapSize - 1)
                .Select(coil => string.Format("{0} {1} {2}", coil, Map[coil][0], Map[coil][1])));
        }
    }
}
