/*
 * Runs the device code against the stub devices: grouping raw input channels into physical
 * devices, finding a node's parent, looking up controller bindings through hardware IDs, and the
 * effect of unplugging a device.
 */
using System;
using System.Linq;
using RawInput.Stubs;
using Xunit;

namespace RawInput.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so StubDevices.plug runs before every one of
        /// them.
        /// </summary>
        public DeviceTests() => StubDevices.plug();

        [Fact]
        public void enumerateGroupsChannelsByPhysicalDevice()
        {
            using var devices = InputDevices.enumerate();
            // The gamepad's two handles, gamepad and gamepadVolume, appear under the one name
            // "Xbox 360 Controller" in this list.
            Assert.Equal(new[] { "Standard PS/2 Keyboard", "Logitech USB Mouse", "Xbox 360 Controller", "Media Keys" }, devices.list());

            var channel = devices.lookupDevice(StubDevices.gamepadVolume);
            Assert.Equal((StubDevices.gamepadHid + "1", "Xbox 360 Controller"), (channel.id, channel.name));
            Assert.Equal(StubDevices.keyboardNode, devices.lookupDevice(StubDevices.keyboard).id);
            // An unknown handle gives a result whose id is null rather than throwing.
            Assert.Null(devices.lookupDevice((nint)12345).id);

            Assert.NotNull(devices.lookupHid(StubDevices.gamepad));
            // The mouse has no HID handlers, so lookupHid gives null for it.
            Assert.Null(devices.lookupHid(StubDevices.mouse));
            Assert.True(devices.hasDevice(StubDevices.composite));
        }

        static string parentOf(string id) => ConfigWinAPI.instancePath(ConfigUtils.findParent(id));

        [Fact]
        public void findParentBranches()
        {
            // The PS/2 keyboard's node comes back as its own parent.
            Assert.Equal(StubDevices.keyboardNode, parentOf(StubDevices.keyboardNode));
            Assert.Equal(StubDevices.mouseUsb, parentOf(StubDevices.mouseHid));
            // The gamepad's HID node resolves to the composite device, past its interface node.
            Assert.Equal(StubDevices.composite, parentOf(StubDevices.gamepadHid));

            const string bluetooth = @"BTHENUM\{00001124-0000-1000-8000-00805F9B34FB}_VID&0002046D_PID&B342\8&1";
            const string bluetoothHid = @"HID\{00001124-0000-1000-8000-00805F9B34FB}_VID&0002046D_PID&B342\9&1";
            StubDevices.node(bluetooth, null, Guid.Empty, "HidBth", null, null, "Bluetooth keyboard", "BTHENUM\\X");
            StubDevices.node(bluetoothHid, bluetooth, Win32Stub.busHid, "kbdhid", null, null, "HID Keyboard Device", "HID\\X");
            // The Bluetooth HID node comes back as itself rather than as its BTHENUM parent.
            Assert.Equal(bluetoothHid, parentOf(bluetoothHid));

            // An ID with no node throws.
            Assert.ThrowsAny<Exception>(() => ConfigUtils.findParent(@"HID\NOT_PLUGGED\1"));
        }

        [Fact]
        public void controllerLookupUsesHardwareIds()
        {
            var mapping = new System.Collections.Generic.Dictionary<string, string>
            {
                ["gamepad"] = StubDevices.gamepadHid,
                ["media"] = StubDevices.mediaHid,
            };
            // lookup finds the hardware ID by key through the mapping; the media keys have no
            // bindings, so they give null.
            Assert.Equal(ControllerControl.Start, ControllerLookup.lookup("gamepad", mapping).button(8));
            Assert.Null(ControllerLookup.lookup("media", mapping));
        }

        [Fact]
        public void unpluggedDevicesLeaveTheList()
        {
            using var before = InputDevices.enumerate();
            Win32Stub.stub_unplug(StubDevices.media);
            using var after = InputDevices.enumerate();
            // equals turns false after the unplug, which is what makes the listener re-register.
            Assert.False(after.equals(before));
            Assert.DoesNotContain("Media Keys", after.list());
            Assert.Null(after.findByHardwareId(StubDevices.mediaHid));
            Assert.NotNull(after.findByHardwareId(StubDevices.gamepadHid));
        }
    }
}
