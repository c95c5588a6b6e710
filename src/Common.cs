/*
 * Defines the commands that raw input can be bound to, and the tables that turn controller mapping
 * lines into control names. Each RawInputCommand subclass writes its fields to a BufferWriter. Its
 * static read takes them back from a BufferReader in the same order, so the two must change
 * together. ControllerBindings turns one comma-separated mapping line into arrays indexed by
 * button usage and by hat-switch bitmap. KeyboardKey packs a scan code and its flags into one
 * uint, and the byte-backed enums are the values these commands store.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace RawInput
{
    /// <summary>
    /// A command for one HID usage; any gamepad value other than None takes over ToString from
    /// description.
    /// </summary>
    public sealed record HidCommand : RawInputCommand
    {
        public readonly uint usage;
        public readonly string description;
        public readonly ControllerControl gamepad;

        public HidCommand(uint usage, string description, ControllerControl gamepad)
        {
            this.usage = usage;
            this.description = description;
            this.gamepad = gamepad;
        }

        /// <summary>
        /// Dpad directions print as arrows and other controls print by enum name, e.g. LeftShoulder
        /// prints "LeftShoulder"; with None the description is shown instead.
        /// </summary>
        public override string ToString()
            => gamepad == ControllerControl.None ? description : printGamepad(gamepad);

        private static string printGamepad(ControllerControl gamepad) => gamepad switch
        {
            ControllerControl.DpUp => "↑",
            ControllerControl.DpRight => "→",
            ControllerControl.DpDown => "↓",
            ControllerControl.DpLeft => "←",
            _ => gamepad.ToString()
        };

        /// <summary>
        /// Stored layout is uint usage, string description, then one byte for gamepad, which fits
        /// because ControllerControl is byte-backed.
        /// </summary>
        internal override void write(BufferWriter writer)
        {
            writer.write(usage);
            writer.write(description);
            writer.write((byte)gamepad);
        }

        internal static HidCommand read(ref BufferReader reader)
        {
            var usage = reader.u32();
            var description = reader.str(); // Must evaluate these left-to-right
            var gamepad = (ControllerControl)reader.readByte();
            return new(usage, description, gamepad);
        }
    }
    // Packed version of the native KEYBOARD_INPUT_DATA, where the scan code and flags take up a single uint (same for both native and managed versions)
    public readonly struct KeyboardKey : IEquatable<KeyboardKey>
    {
        /// <summary>
        /// Occupies the low 16 bits of the packed form.
        /// </summary>
        public readonly ushort scanCode;
        /// <summary>
        /// Occupies bits 16 to 23 of the packed form.
        /// </summary>
        public readonly eKeyEventFlags flags;
        /// <summary>
        /// A zero-filled fourth byte keeps the struct at the same four bytes as the packed uint;
        /// equality and hashing ignore it.
        /// </summary>
        private readonly byte padding;
        // No make code - that's a different struct, w/ no padding
        // No virtual key code - we're basing this on the scan code, and most of these use custom scan codes

        public KeyboardKey(ushort scanCode, eKeyEventFlags flags)
        {
            padding = 0;
            this.scanCode = scanCode;
            this.flags = flags;
        }

        /// <summary>
        /// Bits 24 to 31 are dropped, e.g. 0x0102001C gives scanCode 0x001C and flags E0.
        /// </summary>
        public KeyboardKey(uint packed)
        {
            padding = 0;
            scanCode = (ushort)packed;
            flags = (eKeyEventFlags)(byte)(packed >> 16);
        }

        /// <summary>
        /// Inverse of the uint constructor: scanCode 0x1C with Released|E0 (3) packs to 0x3001C.
        /// </summary>
        public uint pack() => (uint)flags << 16 | scanCode;

        internal bool released => flags.HasFlag(eKeyEventFlags.Released);
        public bool Equals(KeyboardKey other) => scanCode == other.scanCode && flags == other.flags;

        public override bool Equals(object? obj) => obj is KeyboardKey key && Equals(key);

        /// <summary>
        /// The packed value covers exactly the fields Equals compares, so equal keys hash equally.
        /// </summary>
        public override int GetHashCode() => pack().GetHashCode();

        public static bool operator ==(KeyboardKey a, KeyboardKey b) => a.Equals(b);

        public static bool operator !=(KeyboardKey a, KeyboardKey b) => !a.Equals(b);
    }

    /// <summary>
    /// A command made of an ordered array of KeyEvent values, shown by its description.
    /// </summary>
    public sealed record KeyboardCommand : RawInputCommand
    {
        public readonly KeyEvent[] events;
        public readonly string description;

        public KeyboardCommand(KeyEvent[] events, string description)
        {
            this.events = events;
            this.description = description;
        }

        public override string ToString() => description;

        internal override void write(BufferWriter writer)
        {
            writer.write(description);
            // Events are stored as their raw memory bytes, so the stored form follows KeyEvent's
            // in-memory layout, and changing that struct changes how stored data reads back.
            writer.writeBytes(MemoryMarshal.AsBytes(events.AsSpan()));
        }

        internal static KeyboardCommand read(ref BufferReader reader)
        {
            var description = reader.str();
            var packed = reader.readBytes();
            // Cast reinterprets the bytes as KeyEvent values, dropping any trailing bytes that
            // don't fill a whole one, and ToArray copies them into a new array.
            var events = MemoryMarshal.Cast<byte, KeyEvent>(packed).ToArray();
            return new(events, description);
        }
    }

    /// <summary>
    /// One mouse button or wheel direction, stored as a single byte.
    /// </summary>
    public sealed record MouseCommand : RawInputCommand
    {
        public readonly eMouseCommand command;

        public MouseCommand(eMouseCommand command)
        {
            this.command = command;
        }

        public override string ToString() => command.ToString();

        internal override void write(BufferWriter writer)
        {
            writer.write((byte)command);
        }

        internal static MouseCommand read(ref BufferReader reader)
        {
            return new MouseCommand((eMouseCommand)reader.readByte());
        }
    }

    /// <summary>
    /// Base of the bindable commands; write stores only the subclass's own fields, and each
    /// subclass here pairs it with a matching static read.
    /// </summary>
    public abstract record RawInputCommand
    {
        internal abstract void write(BufferWriter writer);
    }

    /// Contains mappings from usages to buttons
    sealed record ControllerBindings : IEquatable<ControllerBindings>
    {
        /// <summary>
        /// The second comma-separated field of the mapping line.
        /// </summary>
        public readonly string name;
        /// <summary>
        /// Indexed by the N of "bN"; gaps between mapped numbers hold None.
        /// </summary>
        private readonly ControllerControl[] buttons;
        /// <summary>
        /// Indexed by the N of "h0.N"; null when the line maps no hat.
        /// </summary>
        private readonly ControllerControl[]? hatSwitches;

        /// <summary>
        /// Reads index usage - 1, so usage 1 gets the control mapped to b0. Usage 0 becomes -1,
        /// which lookup rejects.
        /// </summary>
        public ControllerControl button(ushort usage) => lookup(buttons, usage - 1);

        /// <summary>
        /// The bitmap value is the index, e.g. Up|Right = 3 reads the entry from "h0.3".
        /// </summary>
        public ControllerControl hatSwitch(HatSwitchBitmap bitmap) => lookup(hatSwitches, (byte)bitmap);

        private static ControllerControl lookup(ControllerControl[]? arr, int index)
        {
            if (arr == null) return ControllerControl.None;
            // The uint casts turn negative indices into large values, so one comparison rejects
            // both indices below zero and indices past the end.
            if ((uint)index >= (uint)arr.Length) return ControllerControl.None;
            return arr[index];
        }

        /// See https://github.com/gabomdq/SDL_GameControllerDB
        public ControllerBindings(string line)
        {
            var entries = line.Split(',');
            if (entries.Length < 3) throw new ArgumentException(); // I don't care if it has a trailing comma
            name = entries[1];
            var buttonMap = new Dictionary<int, ControllerControl>();
            Dictionary<int, ControllerControl>? hatSwitchMap = null;
            var length = 0;
            var hatSwitchesLength = 0;
            // Fields from the third on are name:value pairs.
            for (var i = 2; i < entries.Length; i++)
            {
                var entry = entries[i];
                // Empty fields and the platform field are skipped.
                if (string.IsNullOrWhiteSpace(entry) || entry.StartsWith("platform:")) continue;
                var sep = entry.IndexOf(":");
                var name = entry.Substring(0, sep);
                var value = entry.Substring(sep + 1);
                // Only values starting with b or h are kept; any other value is ignored.
                switch (value[0])
                {
                    case 'b':
                        var usage = int.Parse(value.Substring(1));
                        // A repeated bN makes Dictionary.Add throw.
                        buttonMap.Add(usage, parseControl(name));
                        // b0 and b3 give length 4, leaving indices 1 and 2 as None.
                        length = Math.Max(length, usage + 1);
                        break;
                    case 'h':
                        // Only the first hat, h0, is read; "dpup:h0.1" stores DpUp at index 1.
                        if (value.StartsWith("h0."))
                        {
                            var index = int.Parse(value.Substring(3));
                            hatSwitchesLength = Math.Max(hatSwitchesLength, index + 1);
                            (hatSwitchMap ??= new()).Add(index, parseControl(name));
                        }
                        break;
                }
            }
            // A line that maps no buttons is rejected.
            if (length <= 0) throw new ArgumentException("No buttons defined");
            buttons = serialise(buttonMap, length);
            if (hatSwitchMap != null) hatSwitches = serialise(hatSwitchMap, hatSwitchesLength);
        }

        private static ControllerControl parseControl(string str)
        {
            // A leading + or - is dropped, so "+dpup" still parses as DpUp.
            if (str[0] is '+' or '-') str = str.Substring(1);
            // Matching ignores case, and names not in ControllerControl map to None.
            return Enum.TryParse<ControllerControl>(str, ignoreCase: true, out var control) ? control : ControllerControl.None;
        }

        /// <summary>
        /// Builds a dense array of the given length; every key must be below length, which the
        /// constructor meets by passing the largest key plus one.
        /// </summary>
        private static ControllerControl[] serialise(Dictionary<int, ControllerControl> dict, int length)
        {
            var result = new ControllerControl[length];
            foreach (var kvp in dict) result[kvp.Key] = kvp.Value;
            return result;
        }
    }

    /// <summary>
    /// Stored as one byte by HidCommand. Names match the mapping line's control names, ignoring case.
    /// </summary>
    public enum ControllerControl : byte
    {
        /// <summary>
        /// HidCommand stores these as a byte, so inserting or reordering members changes what
        /// stored commands read back as.
        /// </summary>
        None = 0,
        A, B, X, Y,
        Back, Guide, Start,
        LeftStick, RightStick,
        LeftShoulder, RightShoulder,
        DpUp, DpDown, DpLeft, DpRight,
        LeftTrigger, RightTrigger,
        Misc1, Paddle1, Paddle2, Paddle3, Paddle4, Touchpad
    }

    /// <summary>
    /// A hat switch's direction; a mapping line's "h0.N" gives the bitmap N.
    /// </summary>
    [Flags]
    public enum HatSwitchBitmap : byte
    {
        /// <summary>
        /// Diagonals combine bits, e.g. Down|Left = 12.
        /// </summary>
        Up = 1,
        Right = 2,
        Down = 4,
        Left = 8
    }

    /// <summary>
    /// The low three bits of RAWKEYBOARD's flags: RI_KEY_BREAK, RI_KEY_E0 and RI_KEY_E1.
    /// </summary>
    [Flags]
    public enum eKeyEventFlags : byte
    {
        /// <summary>
        /// KeyboardKey.released tests this bit.
        /// </summary>
        Released = 1,
        E0 = 2,
        E1 = 4
    }

    /// <summary>
    /// Stored as one byte by MouseCommand.
    /// </summary>
    public enum eMouseCommand : byte
    {
        /// <summary>
        /// MouseCommand stores the ordinal as a byte, so member order is part of the stored format.
        /// </summary>
        Left, Right, Middle, X1, X2, WheelUp, WheelDown, WheelLeft, WheelRight
    }
}
