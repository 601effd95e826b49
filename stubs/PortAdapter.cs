// Stand-in for the Dallas 1-Wire API for .NET and for the adapter with its probes (see README.md).
// The port name is the path of a text file that describes the bus: one device a line, its ROM as
// 16 hex digits (family code first, spaces allowed), then the temperature in °C, then for families
// 28 and 22 optionally the resolution in bits (9 to 12, default 12), then optionally the word noisy.
// Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DalSemi.Utils;

namespace DalSemi.OneWire
{
    public static class AccessProvider
    {
        /// <summary>
        /// Opens the bus described by the file portName; a missing file is a port that cannot be opened.
        /// </summary>
        public static Adapter.PortAdapter GetAdapter(string adapterName, string portName)
        {
            if (!File.Exists(portName)) { throw new IOException("Port " + portName + " does not exist."); }
            return new Adapter.PortAdapter(Path.GetFullPath(portName));
        }
    }
}

namespace DalSemi.OneWire.Adapter
{
    public enum OWSpeed
    {
        SPEED_REGULAR
    }

    public class PortAdapter : IDisposable
    {
        /// <summary>
        /// Th, Tl and configuration kept by Copy Scratchpad, by port and ROM, for as long as the
        /// process runs.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Eeprom = new Dictionary<string, byte[]>();

        private class Device
        {
            public byte[] ROM = new byte[8];
            public double Temperature;
            public int Resolution = 12;
            // Noise on the line flips the lowest bit of every scratchpad byte that the probe sends
            public bool Noisy;
            public string Key { get { return BitConverter.ToString(ROM); } }
            public bool IsProbe { get { return ROM[0] == 0x10 || ROM[0] == 0x22 || ROM[0] == 0x28; } }
        }

        private readonly string Port;
        // The scratchpads of this connection, by ROM
        private readonly Dictionary<string, byte[]> ScratchPads = new Dictionary<string, byte[]>();
        private List<Device> Found = new List<Device>();
        private int NextFound;
        private List<Device> Selected = new List<Device>();
        // -1 after a reset (a ROM command comes next), 0 when a function command comes next,
        // otherwise the command that the following bytes belong to
        private int Command = -1;
        private int BytesSinceCommand;
        private readonly List<byte> MatchROM = new List<byte>();

        public PortAdapter(string port)
        {
            Port = port;
        }

        public OWSpeed Speed { get; set; }

        public bool BeginExclusive(bool blocking) { return true; }

        public void EndExclusive() { }

        public void Dispose() { }

        public void TargetAllFamilies() { }

        public bool GetFirstDevice(byte[] address, int offset)
        {
            Found = ReadBus();
            NextFound = 0;
            return GetNextDevice(address, offset);
        }

        public bool GetNextDevice(byte[] address, int offset)
        {
            if (NextFound >= Found.Count) { return false; }
            Array.Copy(Found[NextFound++].ROM, 0, address, offset, 8);
            return true;
        }

        public void Reset()
        {
            Command = -1;
            Selected = new List<Device>();
        }

        /// <summary>
        /// Sends the bytes and puts in their place what comes back: what was sent, or during a
        /// Read Scratchpad the selected probes' bytes (FF where nobody answers).
        /// </summary>
        public void DataBlock(byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++) {
                data[i] = Exchange(data[i]);
            }
        }

        private byte Exchange(byte Sent)
        {
            int Index = BytesSinceCommand++;
            if (Command == -1) {
                // ROM command: Skip ROM selects every device, Match ROM the one whose ROM follows
                Command = (Sent == 0xCC) ? 0 : Sent;
                if (Sent == 0xCC) { Selected = ReadBus(); }
                MatchROM.Clear();
            }
            else if (Command == 0x55) {
                MatchROM.Add(Sent);
                if (MatchROM.Count == 8) {
                    string Key = BitConverter.ToString(MatchROM.ToArray());
                    Selected = ReadBus().FindAll(D => D.Key == Key);
                    Command = 0;
                }
            }
            else if (Command == 0) {
                // Function command
                Command = Sent;
                BytesSinceCommand = 0;
                foreach (Device D in Selected.FindAll(D => D.IsProbe)) {
                    if (Sent == 0x44) { Convert(D); }                      // Convert T
                    if (Sent == 0x48) {                                    // Copy Scratchpad
                        byte[] Kept = new byte[3];
                        Array.Copy(ScratchPadOf(D), 2, Kept, 0, 3);
                        lock (Eeprom) { Eeprom[Port + D.Key] = Kept; }
                    }
                }
            }
            else if (Command == 0xBE) {
                // Read Scratchpad: every selected probe drives the bus, and a low bit from any of
                // them wins.
                foreach (Device D in Selected.FindAll(D => D.IsProbe)) {
                    Sent &= (Index < 9) ? (byte)(ScratchPadOf(D)[Index] ^ (D.Noisy ? 1 : 0)) : (byte)0xFF;
                }
            }
            else if (Command == 0x4E && Index < 3) {
                // Write Scratchpad: Th and Tl, and the configuration byte on the probes that have one
                foreach (Device D in Selected.FindAll(D => D.IsProbe && !(Index == 2 && D.ROM[0] == 0x10))) {
                    byte[] ScratchPad = ScratchPadOf(D);
                    ScratchPad[2 + Index] = (Index == 2) ? (byte)((Sent & 0x60) | 0x1F) : Sent;
                    ScratchPad[8] = (byte)CRC8.Compute(ScratchPad, 0, 8);
                }
                // After the third byte the next function command may follow
                if (Index == 2) { Command = 0; }
            }
            return Sent;
        }

        /// <summary>
        /// The probe's scratchpad as it powers up: 85 °C, then Th, Tl and configuration from
        /// Copy Scratchpad on this port, or else 75, 70 and the bus file's resolution.
        /// </summary>
        private byte[] ScratchPadOf(Device D)
        {
            byte[] ScratchPad;
            if (ScratchPads.TryGetValue(D.Key, out ScratchPad)) { return ScratchPad; }
            if (D.ROM[0] == 0x10) {
                ScratchPad = new byte[] { 0xAA, 0x00, 75, 70, 0xFF, 0xFF, 0x0C, 0x10, 0 };
            }
            else {
                ScratchPad = new byte[] { 0x50, 0x05, 75, 70, (byte)(((D.Resolution - 9) << 5) | 0x1F), 0xFF, 0x0C, 0x10, 0 };
            }
            byte[] Kept;
            lock (Eeprom) {
                if (Eeprom.TryGetValue(Port + D.Key, out Kept)) { Array.Copy(Kept, 0, ScratchPad, 2, 3); }
            }
            ScratchPad[8] = (byte)CRC8.Compute(ScratchPad, 0, 8);
            ScratchPads[D.Key] = ScratchPad;
            return ScratchPad;
        }

        /// <summary>
        /// Latches the temperature that the bus file gives now, as the data sheets lay it out.
        /// </summary>
        private void Convert(Device D)
        {
            byte[] ScratchPad = ScratchPadOf(D);
            if (D.ROM[0] == 0x10) {
                // Half degrees in byte 0, the sign in byte 1; TEMP_READ - 0.25 + (16 - COUNT_REMAIN) / 16
                // gives the temperature back.
                int HalfDegrees = (int)Math.Round(D.Temperature * 2);
                int Whole = HalfDegrees >> 1;
                ScratchPad[0] = (byte)HalfDegrees;
                ScratchPad[1] = (byte)(HalfDegrees < 0 ? 0xFF : 0x00);
                ScratchPad[6] = (byte)(16 - (int)Math.Round((D.Temperature - Whole + 0.25) * 16));
            }
            else {
                // Sixteenths of a degree, without the low bits that the resolution lacks
                int Resolution = 9 + ((ScratchPad[4] >> 5) & 3);
                int Sixteenths = (int)Math.Round(D.Temperature * 16) & ~((1 << (12 - Resolution)) - 1);
                ScratchPad[0] = (byte)Sixteenths;
                ScratchPad[1] = (byte)(Sixteenths >> 8);
            }
            ScratchPad[8] = (byte)CRC8.Compute(ScratchPad, 0, 8);
        }

        private List<Device> ReadBus()
        {
            List<Device> Bus = new List<Device>();
            foreach (string Line in File.ReadAllLines(Port)) {
                if (Line.Trim().Length == 0 || Line.TrimStart().StartsWith("#")) { continue; }
                string[] Words = Line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                string Hex = "";
                int Word = 0;
                while (Hex.Length < 16) { Hex += Words[Word++]; }
                Device D = new Device();
                for (int i = 0; i < 8; i++) { D.ROM[i] = System.Convert.ToByte(Hex.Substring(2 * i, 2), 16); }
                D.Noisy = Words[Words.Length - 1] == "noisy";
                int Count = Words.Length - (D.Noisy ? 1 : 0);
                if (Word < Count) { D.Temperature = double.Parse(Words[Word++], CultureInfo.InvariantCulture); }
                if (Word < Count) { D.Resolution = int.Parse(Words[Word]); }
                Bus.Add(D);
            }
            return Bus;
        }
    }
}
