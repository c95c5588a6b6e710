/*
 * Registers raw input for every usage of the enumerated devices on one window and turns the
 * WM_INPUT messages passed to wndProc into RawInputMessages. input reads the packet header and
 * sends mouse data to RawMouse, keyboard data to the key-combo tracker, and HID reports to the
 * device's HidHandlers. Each resulting message goes through dispatch, which either passes every
 * message to the callback or, when a hotkey is watched, calls hotkey() on a matching setup.
 * WM_INPUT_DEVICE_CHANGE re-enumerates the devices, registers their usages, and reports when the
 * hotkey's device has gone. The modifier and held-key state is shared across all devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Whisper;
using static RawInput.WinAPI;

namespace RawInput
{
    /// <summary>
    /// Captures raw input for the app's window, which creates it with its handle and adds wndProc
    /// to its HwndSource. Dispose unregisters the devices.
    /// </summary>
    public sealed class RawInputListener : iRawInput, IDisposable
    {
        private readonly nint window;
        private readonly HotkeySetup? hotkey;
        private readonly iRawInputCallback? callback;
        private readonly InputPacket packet = new();
        /// <summary>
        /// Only grows, so Dispose also removes the usages of devices unplugged since they were
        /// registered.
        /// </summary>
        private readonly HashSet<RawInputUsage> registered = new();
        private InputDevices devices;
        private bool observeAll;
        /// <summary>
        /// Built from this listener's own key events rather than the system's, and read by dispatch
        /// for every device type, so a held Ctrl also qualifies a mouse or HID message.
        /// </summary>
        private eKeyModifiers modifiers;
        // Keys held now, and the key-down events since the first of them was pressed.
        private readonly HashSet<KeyboardKey> heldKeys = new();
        private readonly List<KeyEvent> pressedKeys = new();

        public RawInputListener(nint window, HotkeySetup? hotkey, iRawInputCallback? callback)
        {
            this.window = window;
            this.hotkey = hotkey;
            this.callback = callback;
            devices = InputDevices.enumerate();
            register();
        }

        private void register()
        {
            var usages = new HashSet<RawInputUsage>();
            devices.combinedUsage(usages);
            registered.UnionWith(usages);
            // INPUTSINK delivers input while the window is not in the foreground, and DEVNOTIFY
            // makes Windows send the WM_INPUT_DEVICE_CHANGE that wndProc handles.
            registerDevices(usages, RIDEV_INPUTSINK | RIDEV_DEVNOTIFY, window);
        }

        private static void registerDevices(IEnumerable<RawInputUsage> usages, uint flags, nint target)
        {
            var list = usages.Select(u => new RawInputDevice { usagePage = u.usagePage, usage = u.usage, flags = flags, target = target }).ToArray();
            // An empty set skips the call, e.g. when enumeration found no devices.
            if (list.Length != 0) InputWinAPI.registerDevices(list);
        }

        public void observeAllEvents(bool observe)
        {
            observeAll = observe;
        }

        /// <summary>
        /// Throws when the message makes no hotkey, or when its device is not connected.
        /// </summary>
        public void validateHotkey(RawInputMessage message, eKeyModifiers modifiers)
        {
            // Called only so it throws on a message that makes no hotkey; the setup it returns is
            // dropped.
            message.hotkeySetup(modifiers);
            if (devices.findByHardwareId(message.id) is null)
                throw new ArgumentException("The hotkey's device is not connected");
        }

        /// <summary>
        /// Has the signature of WPF's HwndSourceHook.
        /// </summary>
        public nint wndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_INPUT) input(lParam);
            else if (msg == WM_INPUT_DEVICE_CHANGE) devicesChanged();
            // handled is left untouched, so the window's other hooks still see these messages.
            return 0;
        }

        private unsafe void input(nint lParam)
        {
            packet.fromUnmanaged(lParam);
            var header = MemoryMarshal.Read<RawInputHeader>(packet.span);
            // The device-type body follows the header directly, so the span from
            // sizeof(RawInputHeader) on is the RAWMOUSE, RAWKEYBOARD or RAWHID data.
            var data = packet.span.Slice(sizeof(RawInputHeader));
            var name = devices.lookupDevice(header.device);
            switch (header.type)
            {
                case RawInputDeviceType.Mouse:
                    // One mouse packet can carry several button changes, and each is dispatched as
                    // its own message.
                    foreach (var command in MemoryMarshal.Read<RawMouse>(data).commands())
                        dispatch(new RawInputMessage(in name, new MouseCommand(command)));
                    break;
                case RawInputDeviceType.Keyboard:
                    keyboard(in name, MemoryMarshal.Read<RawKeyboard>(data));
                    break;
                case RawInputDeviceType.Hid:
                    // A HID device with no handlers gives no messages.
                    if (devices.lookupHid(header.device) is not { } hid) break;
                    // RAWHID: the size of one report and their count, then the reports.
                    var size = MemoryMarshal.Read<int>(data);
                    var count = MemoryMarshal.Read<int>(data.Slice(4));
                    for (var i = 0; i < count; i++)
                    {
                        // For example, size 4 and count 2 put the reports at offsets 8 and 12 of
                        // data. The handler compares each report with the previous one, so the
                        // reports must go through in order.
                        foreach (var command in hid.handle(data.Slice(8 + i * size, size)))
                            dispatch(new RawInputMessage(in name, command));
                    }
                    break;
            }
        }

        /// <summary>
        /// Key-down events are gathered while keys are held, a held key's auto-repeat adding
        /// nothing; releasing the last key gives one command of the pressed keys.
        /// </summary>
        private void keyboard(in DeviceNameID name, in RawKeyboard raw)
        {
            var ev = new KeyEvent(in raw);
            // Clearing Released makes the up event build the same key as its down event; the other
            // flags stay, so a key is identified by its scan code together with those flags.
            var key = new KeyboardKey(ev.scanCode, ev.flags & ~eKeyEventFlags.Released);
            var modifier = modifierOf((Keys)ev.virtualKey);
            if (!ev.released)
            {
                modifiers |= modifier;
                if (heldKeys.Add(key)) pressedKeys.Add(ev);
                return;
            }
            // The modifier is cleared before any dispatch, so in the Ctrl+C case modifiers is None
            // when the combo's message is matched.
            modifiers &= ~modifier;
            heldKeys.Remove(key);
            // For Ctrl down, C down, C up, Ctrl up: the C release leaves Ctrl held and returns,
            // and the Ctrl release dispatches one command "ControlKey+C". A release with nothing
            // gathered, such as a key already down when the listener was created, returns quietly.
            if (heldKeys.Count != 0 || pressedKeys.Count == 0) return;
            var events = pressedKeys.ToArray();
            pressedKeys.Clear();
            var description = string.Join("+", events.Select(e => ((Keys)e.virtualKey).ToString()));
            dispatch(new RawInputMessage(in name, new KeyboardCommand(events, description)));
        }

        /// <summary>
        /// Both the generic and the side-specific virtual keys map to the same flag, so either form
        /// sets and clears it.
        /// </summary>
        private static eKeyModifiers modifierOf(Keys key) => key switch
        {
            Keys.ShiftKey or Keys.LShiftKey or Keys.RShiftKey => eKeyModifiers.Shift,
            Keys.ControlKey or Keys.LControlKey or Keys.RControlKey => eKeyModifiers.Control,
            Keys.Menu or Keys.LMenu or Keys.RMenu => eKeyModifiers.Alt,
            Keys.LWin or Keys.RWin => eKeyModifiers.Windows,
            _ => eKeyModifiers.None
        };

        private void dispatch(in RawInputMessage message)
        {
            // observeAll takes precedence, so while it is on the watched hotkey never fires.
            if (observeAll)
                callback?.message(in message);
            else if (hotkey is { } watched && same(message.hotkeySetup(modifiers), watched))
                callback?.hotkey();
        }

        /// <summary>
        /// Compares id, interface, command, modifiers and the key combo in order.
        /// </summary>
        private static bool same(in HotkeySetup a, in HotkeySetup b)
            => a.id == b.id && a.iface == b.iface && a.command == b.command && a.modifiers == b.modifiers
                && new ReadOnlySpan<KeyboardKey>(a.keyboardCombo).SequenceEqual(b.keyboardCombo);

        private void devicesChanged()
        {
            var now = InputDevices.enumerate();
            // An unchanged device set is dropped at once, leaving the registration and the old
            // devices as they are.
            if (now.equals(devices))
            {
                now.Dispose();
                return;
            }
            var old = devices;
            devices = now;
            register();
            // True only when the watched device was in the old set and is missing now, so the
            // callback runs once per loss; old is read here before it is disposed.
            var lost = hotkey is { } watched && old.findByHardwareId(watched.id) != null && now.findByHardwareId(watched.id) == null;
            old.Dispose();
            // The callback runs only after the new devices are in place and registered.
            if (lost) callback?.hotkeyDeviceLost();
        }

        public void Dispose()
        {
            // RIDEV_REMOVE requires a zero target window.
            registerDevices(registered, RIDEV_REMOVE, 0);
            devices.Dispose();
        }
    }
}
