/*
 * Drives RawInputListener through its window procedure with stub input and device-change messages.
 * The listener reports back through the iRawInputCallback that the test class itself implements. A
 * listener with a null setup and observeAllEvents(true) turns input into messages. One built with
 * a HotkeySetup counts hotkey hits instead, and a captured message can be made into such a setup.
 * The counters and message list start at zero in each test instance.
 */
using System;
using System.Collections.Generic;
using RawInput.Stubs;
using Whisper;
using Xunit;

namespace RawInput.Tests
{
    public class ListenerTests : iRawInputCallback
    {
        const int WM_INPUT = 0xFF, WM_INPUT_DEVICE_CHANGE = 0xFE;
        readonly List<RawInputMessage> messages = new();
        int hotkeys, devicesLost;

        public ListenerTests() => StubDevices.plug();

        void iRawInputCallback.hotkey() => hotkeys++;
        void iRawInputCallback.hotkeyDeviceLost() => devicesLost++;
        void iRawInputCallback.message(in RawInputMessage message) => messages.Add(message);

        /// <summary>
        /// The handled flag is discarded, since tests judge only by the callbacks.
        /// </summary>
        static void send(RawInputListener listener, int msg, nint lParam = 0)
        {
            var handled = false;
            listener.wndProc(1, msg, 0, lParam, ref handled);
        }

        /// <summary>
        /// Flag 1 marks a key release in the stub keyboard input, 0 a press.
        /// </summary>
        static void key(RawInputListener listener, ushort vk, ushort scan, bool up)
            => send(listener, WM_INPUT, Win32Stub.stub_keyboard(StubDevices.keyboard, scan, (ushort)(up ? 1 : 0), vk));

        /// <summary>
        /// Presses Ctrl then A and releases them in reverse. With repeat, each held key gets one
        /// more key-down before its release, as an auto-repeat would.
        /// </summary>
        static void ctrlA(RawInputListener listener, bool repeat = false)
        {
            key(listener, StubDevices.leftCtrl, 0x1D, false);
            key(listener, StubDevices.keyA, 0x1E, false);
            if (repeat) key(listener, StubDevices.keyA, 0x1E, false);
            key(listener, StubDevices.keyA, 0x1E, true);
            if (repeat) key(listener, StubDevices.leftCtrl, 0x1D, false);
            key(listener, StubDevices.leftCtrl, 0x1D, true);
        }

        RawInputListener observe()
        {
            var listener = new RawInputListener(1, null, this);
            listener.observeAllEvents(true);
            return listener;
        }

        [Fact]
        public void inputReachesTheCallbackAsMessages()
        {
            using var listener = observe();
            // Mouse flag 0x0004 comes out as Right. The six keyboard events make one message whose
            // events are only the two key-downs.
            send(listener, WM_INPUT, Win32Stub.stub_mouse(StubDevices.mouse, 0x0004, 0));
            ctrlA(listener);
            send(listener, WM_INPUT, Win32Stub.stub_hid(StubDevices.gamepad, StubDevices.gamepadReport(0, 1), 4));

            Assert.Equal(new[] {
                "Logitech USB Mouse (Mouse): Right",
                "Standard PS/2 Keyboard (Keyboard): ControlKey+A",
                "Xbox 360 Controller (HID): A" }, messages.ConvertAll(m => m.ToString()));
            // The id is the mouse's HID node, while the shown name is the friendly name of its USB
            // parent. The source type matches the bus-reported text given to the gamepad's
            // composite node.
            Assert.Equal(StubDevices.mouseHid, messages[0].id);
            var events = ((KeyboardCommand)messages[1].payload).events;
            Assert.Equal(new ushort[] { 0x1D, 0x1E }, Array.ConvertAll(events, e => e.scanCode));
            Assert.Equal(("Controller", 0x90001u), (messages[2].sourceType, ((HidCommand)messages[2].payload).usage));
        }

        [Fact]
        public void heldKeysRepeatingDoNotLengthenTheCombo()
        {
            using var listener = observe();
            ctrlA(listener, repeat: true);
            // Repeats of keys already held add neither events nor messages.
            Assert.Equal(2, ((KeyboardCommand)Assert.Single(messages).payload).events.Length);
        }

        [Fact]
        public void watchedHotkeyFiresOnlyForItsDeviceAndModifiers()
        {
            const string otherMouse = @"HID\VID_093A&PID_2510\6&1";
            // A second mouse under the same hub, so the watched button can also arrive from an
            // unwatched device.
            StubDevices.node(otherMouse, StubDevices.hub, Win32Stub.busHid, "mouhid", null, null, "HID-compliant mouse", "HID\\VID_093A&PID_2510");
            var other = StubDevices.plug(otherMouse, Win32Stub.interfaceMouse, Win32Stub.typeMouse, 1, 2);
            var watched = new HotkeySetup(StubDevices.mouseHid, (uint)eMouseCommand.Middle, eRawInputInterface.Mouse, eKeyModifiers.Control, null);
            using var listener = new RawInputListener(1, watched, this);

            // With Ctrl held, flag 0x0010 fires the watched Middle hotkey only from the watched
            // mouse, and not after Ctrl is released. A hotkey listener sends no messages.
            key(listener, StubDevices.leftCtrl, 0x1D, false);
            send(listener, WM_INPUT, Win32Stub.stub_mouse(other, 0x0010, 0));
            Assert.Equal(0, hotkeys);
            send(listener, WM_INPUT, Win32Stub.stub_mouse(StubDevices.mouse, 0x0010, 0));
            Assert.Equal(1, hotkeys);
            key(listener, StubDevices.leftCtrl, 0x1D, true);
            send(listener, WM_INPUT, Win32Stub.stub_mouse(StubDevices.mouse, 0x0010, 0));
            Assert.Equal(1, hotkeys);
            Assert.Empty(messages);
        }

        [Fact]
        public void watchedKeyComboFires()
        {
            // The observing listener is disposed at the end of this statement, before the hotkey
            // listener is built from its message.
            using (var capture = observe()) ctrlA(capture);
            var combo = messages[0].hotkeySetup(eKeyModifiers.None);
            using var listener = new RawInputListener(1, combo, this);
            // Auto-repeats fire the combo once, and A without Ctrl does not fire it.
            ctrlA(listener, repeat: true);
            Assert.Equal(1, hotkeys);
            key(listener, StubDevices.keyA, 0x1E, false);
            key(listener, StubDevices.keyA, 0x1E, true);
            Assert.Equal(1, hotkeys);
        }

        [Fact]
        public void unpluggingTheHotkeysDeviceIsReported()
        {
            using (var capture = observe())
                send(capture, WM_INPUT, Win32Stub.stub_hid(StubDevices.gamepad, StubDevices.gamepadReport(0, 2), 4));
            var message = messages[0];
            using var listener = new RawInputListener(1, message.hotkeySetup(eKeyModifiers.Alt), this);
            listener.validateHotkey(message, eKeyModifiers.Alt);

            // Unplugging an unrelated device counts no loss. Here the loss is counted after both
            // HID channels of the gamepad's composite device are removed. After that,
            // validateHotkey throws for the same message it accepted before.
            Win32Stub.stub_unplug(StubDevices.media);
            send(listener, WM_INPUT_DEVICE_CHANGE);
            Assert.Equal(0, devicesLost);

            Win32Stub.stub_unplug(StubDevices.gamepad);
            Win32Stub.stub_unplug(StubDevices.gamepadVolume);
            send(listener, WM_INPUT_DEVICE_CHANGE);
            Assert.Equal(1, devicesLost);
            Assert.Throws<ArgumentException>(() => listener.validateHotkey(message, eKeyModifiers.Alt));
        }
    }
}
