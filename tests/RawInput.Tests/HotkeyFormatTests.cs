/*
 * Checks the binary save format of RawInputMessage through a BufferWriter and BufferReader round
 * trip. It also covers the conversion of messages into HotkeySetup values, the variable-width
 * length prefix that readBytes decodes, KeyboardKey packing and HotkeySetup's argument checks. The
 * fixtures are read-only, and no test depends on another.
 */
using System;
using Whisper;
using Xunit;

namespace RawInput.Tests
{
    public class HotkeyFormatTests
    {
        static readonly DeviceNameID device = new(@"HID\VID_045E&PID_028E&MI_00\7&1", "Xbox 360 Controller");
        static readonly KeyEvent ctrlDown = new(0x1D, 0x11, 0);
        static readonly KeyEvent aDown = new(0x1E, 0x41, 0);

        /// <summary>
        /// Every round trip must consume the whole buffer and keep id, device name and interface.
        /// Payload checks are left to the caller.
        /// </summary>
        static RawInputMessage roundTrip(in RawInputMessage message)
        {
            var writer = new BufferWriter();
            message.writeBinary(writer);
            var reader = new BufferReader(writer.result());
            var result = RawInputMessage.readBinary(ref reader);
            Assert.True(reader.eof);
            Assert.Equal(message.id, result.id);
            Assert.Equal(message.deviceName, result.deviceName);
            Assert.Equal(message.iface, result.iface);
            return result;
        }

        [Fact]
        public void savedMessagesLoadBack()
        {
            var mouse = roundTrip(new RawInputMessage(in device, new MouseCommand(eMouseCommand.X2)));
            Assert.Equal(new MouseCommand(eMouseCommand.X2), mouse.payload);

            var keyboard = (KeyboardCommand)roundTrip(new RawInputMessage(in device, new KeyboardCommand(new[] { ctrlDown, aDown }, "ControlKey+A"))).payload;
            Assert.Equal("ControlKey+A", keyboard.description);
            Assert.Equal(new[] { ctrlDown, aDown }, keyboard.events);

            var hid = roundTrip(new RawInputMessage(in device, new HidCommand(0x90001, "Button 1", ControllerControl.Touchpad))).payload;
            Assert.Equal(new HidCommand(0x90001, "Button 1", ControllerControl.Touchpad), hid);
        }

        [Fact]
        public void messagesMakeHotkeySetups()
        {
            // A single key folds into the command as its packed value, here 0x1E with no flags,
            // and the Control passed in comes back as None. Two keys keep command 0 and list each
            // key-down as a KeyboardKey with flags 0.
            var oneKey = new RawInputMessage(in device, new KeyboardCommand(new[] { aDown }, "A")).hotkeySetup(eKeyModifiers.Control);
            Assert.Equal((eRawInputInterface.Keyboard, 0x1Eu, eKeyModifiers.None), (oneKey.iface, oneKey.command, oneKey.modifiers));
            Assert.Null(oneKey.keyboardCombo);

            var combo = new RawInputMessage(in device, new KeyboardCommand(new[] { ctrlDown, aDown }, "ControlKey+A")).hotkeySetup(0);
            Assert.Equal(0u, combo.command);
            Assert.Equal(new[] { new KeyboardKey(0x1D, 0), new KeyboardKey(0x1E, 0) }, combo.keyboardCombo);

            // Mouse and HID setups keep the modifiers given. Their command is the mouse command
            // value or the full usage.
            var mouse = new RawInputMessage(in device, new MouseCommand(eMouseCommand.Middle)).hotkeySetup(eKeyModifiers.Shift);
            Assert.Equal((device.id, eRawInputInterface.Mouse, (uint)eMouseCommand.Middle, eKeyModifiers.Shift), (mouse.id, mouse.iface, mouse.command, mouse.modifiers));

            var hid = new RawInputMessage(in device, new HidCommand(0xC00CD, "Play/Pause", 0)).hotkeySetup(eKeyModifiers.Alt);
            Assert.Equal((eRawInputInterface.HID, 0xC00CDu, eKeyModifiers.Alt), (hid.iface, hid.command, hid.modifiers));
        }

        [Fact]
        public void lengthPrefixTakesFiveWidths()
        {
            // The first byte's highest set bit marks the width, and its low bits hold the top of a
            // big-endian length. 5 is 0x80|5. 258 (0x102) is 0x41 then 0x02. 0x4000 and 0x200000,
            // just past the 14-bit and 21-bit limits, take three and four bytes. The trailing 0xEE
            // shows the reader stops right after the payload.
            foreach (var (length, first) in new[] { (5, 0x85), (258, 0x41), (0x4000, 0x20), (0x200000, 0x10) })
            {
                var writer = new BufferWriter();
                writer.writeBytes(new byte[length]);
                writer.write((byte)0xEE);
                var bytes = writer.result();
                Assert.Equal(first, bytes[0]);
                var reader = new BufferReader(bytes);
                Assert.Equal(length, reader.readBytes().Length);
                Assert.Equal(0xEE, reader.readByte());
            }
            // Marker 0x08 selects the five-byte form, which still decodes a small length such as
            // 2.
            var five = new BufferReader(new byte[] { 0x08, 0, 0, 0, 2, 0xAB, 0xCD });
            Assert.Equal(new byte[] { 0xAB, 0xCD }, five.readBytes().ToArray());

            // First bytes 0x00 and 0x04 have none of the marker bits 0x80 to 0x08 set.
            Assert.Throws<ArgumentOutOfRangeException>(() => new BufferReader(new byte[] { 0x00, 1 }).readBytes().Length);
            Assert.Throws<ArgumentOutOfRangeException>(() => new BufferReader(new byte[] { 0x04, 1 }).readBytes().Length);
        }

        [Fact]
        public void keyboardKeysPack()
        {
            var key = new KeyboardKey(0x1E, eKeyEventFlags.Released);
            // Flags take the high 16 bits and the scan code the low 16, so Released packs as
            // 0x0001001E. The key built from 0xFF01001E still compares equal, so that top byte
            // does not count. Adding E0 makes a different key.
            Assert.Equal(0x0001001Eu, key.pack());
            Assert.Equal(key, new KeyboardKey(0xFF01001Eu));
            Assert.NotEqual(key, new KeyboardKey(0x1E, eKeyEventFlags.E0 | eKeyEventFlags.Released));
        }

        [Fact]
        public void hotkeySetupChecksItsArguments()
        {
            var keys = new[] { new KeyboardKey(0x1D, 0), new KeyboardKey(0x1E, 0) };
            // A combo is refused on mouse and HID setups, even an empty one. It is also refused on
            // a keyboard setup that has a nonzero command. Interface value 7 is refused too.
            Assert.Throws<ArgumentException>(() => new HotkeySetup("id", 1, eRawInputInterface.Mouse, 0, keys));
            Assert.Throws<ArgumentException>(() => new HotkeySetup("id", 1, eRawInputInterface.HID, 0, new KeyboardKey[0]));
            Assert.Throws<ArgumentException>(() => new HotkeySetup("id", 1, eRawInputInterface.Keyboard, 0, keys));
            Assert.Throws<ArgumentException>(() => new HotkeySetup("id", 1, (eRawInputInterface)7, 0, null));

            // A keyboard setup with command 0 and a one-key combo packs that key into the command,
            // with E0 giving 0x0002001E, and drops the combo.
            var folded = new HotkeySetup("id", 0, eRawInputInterface.Keyboard, 0, new[] { new KeyboardKey(0x1E, eKeyEventFlags.E0) });
            Assert.Equal((0x0002001Eu, (KeyboardKey[])null), (folded.command, folded.keyboardCombo));
        }
    }
}
