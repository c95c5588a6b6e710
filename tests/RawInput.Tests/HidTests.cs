/*
 * Feeds raw reports for the stub gamepad and media pad into the HID decoder that InputDevices
 * looks up by handle, and checks which HidCommand values come out. The constructor plugs a fresh
 * stub tree for each test. The decoder keeps state between reports, so the order of reports within
 * a test matters.
 */
using System.Linq;
using Xunit;

namespace RawInput.Tests
{
    public class HidTests : System.IDisposable
    {
        readonly InputDevices devices;

        public HidTests()
        {
            StubDevices.plug();
            devices = InputDevices.enumerate();
        }

        public void Dispose() => devices.Dispose();

        /// <summary>
        /// ToArray runs the returned sequence once, at the call, so each report is decoded exactly
        /// once.
        /// </summary>
        HidCommand[] report(nint device, params byte[] bytes)
            => devices.lookupHid(device).handle(bytes).ToArray();

        [Fact]
        public void buttonsGiveCommandsWhenTheyBecomePressed()
        {
            var pressed = report(StubDevices.gamepad, StubDevices.gamepadReport(0, 1, 8));
            Assert.Equal(new[] { new HidCommand(0x90001, "Button 1", ControllerControl.A), new HidCommand(0x90008, "Button 8", ControllerControl.Start) }, pressed);
            // Commands fire only on a new press. The same held buttons give nothing, and releasing
            // button 1 gives nothing. Pressing button 1 again fires A alone, because 8 stayed
            // down.
            Assert.Empty(report(StubDevices.gamepad, StubDevices.gamepadReport(0, 1, 8)));
            Assert.Empty(report(StubDevices.gamepad, StubDevices.gamepadReport(0, 8)));
            Assert.Equal(new[] { new HidCommand(0x90001, "Button 1", ControllerControl.A) }, report(StubDevices.gamepad, StubDevices.gamepadReport(0, 1, 8)));
        }

        [Fact]
        public void hatMovesGiveDpadCommands()
        {
            // The hat's logical range is 1 to 8, so 1 is up, 3 right and 0 the null state.
            Assert.Equal(new[] { new HidCommand(0x10090, "D-pad Up", ControllerControl.DpUp) }, report(StubDevices.gamepad, StubDevices.gamepadReport(1)));
            Assert.Empty(report(StubDevices.gamepad, StubDevices.gamepadReport(1)));
            Assert.Equal(new[] { new HidCommand(0x10092, "D-pad Right", ControllerControl.DpRight) }, report(StubDevices.gamepad, StubDevices.gamepadReport(3)));
            Assert.Empty(report(StubDevices.gamepad, StubDevices.gamepadReport(0)));
            // Hat value 2 is neither the up nor the right entry, so it comes out as the generic
            // usage 0x10039 with no controller control.
            Assert.Equal(new[] { new HidCommand(0x10039, "Hat switch", ControllerControl.None) }, report(StubDevices.gamepad, StubDevices.gamepadReport(2)));
        }

        [Fact]
        public void gamepadControlsComeOnlyFromBindingsForButtons()
        {
            // Byte 0b10 sets the second button bit. On the media pad that is Button 2. On the
            // gamepad's consumer channel it is usage 0xEA, since that range starts at 0xE9.
            // Neither gets a controller control.
            Assert.Equal(new[] { new HidCommand(0x90002, "Button 2", ControllerControl.None) }, report(StubDevices.media, 0, 0b10));
            Assert.Equal(new[] { new HidCommand(0xC00EA, "Volume Decrement", ControllerControl.None) }, report(StubDevices.gamepadVolume, 0, 0b10));
        }

        [Fact]
        public void badReportsThrow()
        {
            // Three bytes is one short of the four-byte gamepad report. A four-byte report with ID
            // 1 instead of 0 is rejected too.
            Assert.Throws<System.InvalidOperationException>(() => report(StubDevices.gamepad, 0, 0, 0));
            Assert.Throws<System.InvalidOperationException>(() => report(StubDevices.gamepad, 1, 0, 0, 0));
        }
    }
}
