/*
 * Checks controller database lookups by controller GUID, the HID usage name table, the rejection
 * of malformed mapping lines, and how hat switch values become directions and button usages.
 */
using System;
using System.Linq;
using RawInput.HID;
using Xunit;

namespace RawInput.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Reads 32 hex digits as 16 bytes, two digits per byte; a shorter string throws.
        /// </summary>
        static ControllerGuid guid(string hex)
            => new(Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());

        [Fact]
        public void controllerDatabaseFindsWhatItHolds()
        {
            var xbox = ControllerDB.instance.lookup(guid("030000005e0400008e02000000000000"));
            Assert.Equal("Xbox 360 Controller", xbox.name);
            Assert.Equal(ControllerControl.A, xbox.button(1));
            Assert.Equal(ControllerControl.Guide, xbox.button(11));
            // Button 0 has no binding, so it gives None rather than throwing.
            Assert.Equal(ControllerControl.None, xbox.button(0));
            Assert.Equal(ControllerControl.DpLeft, xbox.hatSwitch(HatSwitchBitmap.Left));

            // the first and last lines of the table
            Assert.Equal("PS4 Controller", ControllerDB.instance.lookup(guid("030000004c050000c405000000000000")).name);
            Assert.Equal("Retro Controller", ControllerDB.instance.lookup(guid("03000000790000001100000000000000")).name);

            // This GUID differs from the Xbox one only in bytes 10 and 11, so lookup compares more
            // than a prefix.
            Assert.Null(ControllerDB.instance.lookup(guid("030000005e0400008e02000014010000")));
            Assert.Null(ControllerDB.instance.lookup(guid("03000000000000000000000000000000")));
        }

        [Fact]
        public void usageNamesComeFromTheTable()
        {
            var names = new HidUsageLookup();
            // Usages are packed as page << 16 | usage: 0x10039 is page 1, usage 0x39, and 0x90010
            // is button page 9, button 16.
            Assert.Equal("Hat switch", names.lookup(0x10039));
            Assert.Equal("D-pad Left", names.lookup(0x10093));
            Assert.Equal("Button 16", names.lookup(0x90010));
            Assert.Equal("Volume Decrement", names.lookup(0xC00EA));
            // An unknown page falls back to page and usage in decimal, 0xFF00 being 65280; the
            // next line shows a known page whose usage 99 lies outside its table.
            Assert.Equal("65280 - 1", names.lookup(0xFF000001));
            Assert.Equal("Button - 99", names.lookup(0x90063));
        }

        [Theory]
        [InlineData("030000005e0400008e02000000000000,Xbox 360 Controller")]
        [InlineData("030000005e0400008e02000000000000,Hat only,dpup:h0.1,leftx:a0,platform:Windows,")]
        [InlineData("030000005e0400008e02000000000000,No colon,a:b0,b1,")]
        [InlineData("030000005e0400008e02000000000000,Twice,a:b0,b:b0,")]
        public void mappingLinesThatAreRejected(string line)
        {
            // Any exception derived from ArgumentException passes, so each line may fail in its
            // own way.
            Assert.ThrowsAny<ArgumentException>(() => new ControllerBindings(line));
        }

        [Fact]
        public void hatSwitchStates()
        {
            // Values 0 to 7 step clockwise from Up by an eighth turn each; 8 lies outside that
            // range and gives the empty, centred bitmap.
            var bitmaps = Enumerable.Range(0, 9).Select(v => new HatSwitchState(v).bitmap).ToArray();
            Assert.Equal(new[] { HatSwitchBitmap.Up, HatSwitchBitmap.Up | HatSwitchBitmap.Right, HatSwitchBitmap.Right,
                HatSwitchBitmap.Right | HatSwitchBitmap.Down, HatSwitchBitmap.Down, HatSwitchBitmap.Down | HatSwitchBitmap.Left,
                HatSwitchBitmap.Left, HatSwitchBitmap.Up | HatSwitchBitmap.Left, default }, bitmaps);
            var buttons = new[] { 0, 2, 4, 6, 1 }.Select(v => new HatSwitchState(v).mapToButton());
            // The four straight directions map to their own usages (Up 0x10090, Right 0x10092,
            // Down 0x10091, Left 0x10093), while a diagonal such as 1 maps to the hat switch usage
            // 0x10039.
            Assert.Equal(new[] { 0x10090u, 0x10092u, 0x10091u, 0x10093u, 0x10039u }, buttons);
        }
    }
}
