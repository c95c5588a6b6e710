/*
 * plug() resets the stub, registers device nodes linked to their parents and attaches raw input
 * devices to some of them. It stores the returned handles in static fields shared by all test
 * classes. Test constructors call plug(), so every test sees the same tree with fresh handles.
 */
using System;
using RawInput.Stubs;

namespace RawInput.Tests
{
    /// <summary>
    /// Plugs a PC's worth of devices into the Windows stand-in: a PS/2 keyboard on an ACPI node, a
    /// USB mouse, a gamepad whose two HID channels share a USB composite parent, and a media-key pad.
    /// </summary>
    internal static class StubDevices
    {
        public const string hub = @"USB\ROOT_HUB30\4&11223344&0&0";
        public const string keyboardNode = @"ACPI\PNP0303\4&2F1B3C7&0";
        public const string mouseUsb = @"USB\VID_046D&PID_C077\5&1A2B3C4D&0&1";
        public const string mouseHid = @"HID\VID_046D&PID_C077\6&2B3C4D5E&0&0000";
        public const string composite = @"USB\VID_045E&PID_028E\0A1B2C3D";
        public const string gamepadHid = @"HID\VID_045E&PID_028E&MI_00\7&3C4D5E6F&0&0000";
        public const string mediaUsb = @"USB\VID_1234&PID_5678\5&4D5E6F70&0&3";
        public const string mediaHid = @"HID\VID_1234&PID_5678\6&5E6F7081&0&0000";
        /// <summary>
        /// Virtual-key codes that ListenerTests sends together with scan codes 0x1D and 0x1E.
        /// </summary>
        public const ushort leftCtrl = 0x11, keyA = 0x41;

        public static nint keyboard, mouse, gamepad, gamepadVolume, media;

        public static void plug()
        {
            // Resetting first lets every test constructor call plug again and get the same tree.
            Win32Stub.stub_reset();
            node(hub, null, Guid.Empty, "USBHUB3", null, null, "USB Root Hub (USB 3.0)", @"USB\ROOT_HUB30");

            node(keyboardNode, null, Guid.Empty, "i8042prt", null, null, "Standard PS/2 Keyboard", @"ACPI\PNP0303");
            keyboard = plug(keyboardNode, Win32Stub.interfaceKeyboard, Win32Stub.typeKeyboard, 1, 6);

            node(mouseUsb, hub, Win32Stub.busUsb, "HidUsb", null, "Logitech USB Mouse", "USB Input Device", @"USB\VID_046D&PID_C077");
            node(mouseHid, mouseUsb, Win32Stub.busHid, "mouhid", null, null, "HID-compliant mouse", @"HID\VID_046D&PID_C077");
            mouse = plug(mouseHid, Win32Stub.interfaceMouse, Win32Stub.typeMouse, 1, 2);

            node(composite, hub, Win32Stub.busUsb, "usbccgp", "Controller", null, "USB Composite Device", @"USB\VID_045E&PID_028E");
            // The MI_00 and MI_01 interface nodes sit between the composite node and each HID
            // node.
            node(composite + "&MI_00", composite, Win32Stub.busUsb, "HidUsb", null, null, "USB Input Device", @"USB\VID_045E&PID_028E&MI_00");
            node(composite + "&MI_01", composite, Win32Stub.busUsb, "HidUsb", null, null, "USB Input Device", @"USB\VID_045E&PID_028E&MI_01");
            // Several hardware IDs are passed as one newline-separated string.
            node(gamepadHid, composite + "&MI_00", Win32Stub.busHid, null, null, null, "HID-compliant game controller",
                "HID\\VID_045E&PID_028E&REV_0114&MI_00\nHID\\VID_045E&PID_028E&MI_00");
            node(gamepadHid + "1", composite + "&MI_01", Win32Stub.busHid, null, null, null, "HID-compliant consumer control device",
                "HID\\VID_045E&PID_028E&REV_0114&MI_01\nHID\\VID_045E&PID_028E&MI_01");
            // Buttons 1 to 16 and a hat whose logical range starts at 1, so 0 is its null state.
            gamepad = plug(gamepadHid, Win32Stub.interfaceHid, Win32Stub.typeHid, 1, 5, 9, 1, 16, true, 1, 8);
            // This channel's buttons use page 0x0C itself with usages 0xE9 to 0xEA, so the second
            // bit of a report is 0xEA.
            gamepadVolume = plug(gamepadHid + "1", Win32Stub.interfaceHid, Win32Stub.typeHid, 0x0C, 1, 0x0C, 0xE9, 0xEA);

            node(mediaUsb, hub, Win32Stub.busUsb, "HidUsb", "Media Keys", "Media Keyboard", "USB Input Device", @"USB\VID_1234&PID_5678");
            node(mediaHid, mediaUsb, Win32Stub.busHid, null, null, null, "HID-compliant consumer control device", @"HID\VID_1234&PID_5678");
            // The media pad reports on page 0x0C, but its eight buttons are button-page usages 1
            // to 8.
            media = plug(mediaHid, Win32Stub.interfaceHid, Win32Stub.typeHid, 0x0C, 1, 9, 1, 8);
        }

        /// <summary>
        /// Lets tests add their own nodes with the same argument order, as ListenerTests does for a
        /// second mouse.
        /// </summary>
        public static void node(string id, string? parent, Guid bus, string? service, string? busReported, string? friendly, string? description, string hardwareIds)
            => Win32Stub.stub_node(id, parent, bus, service, busReported, friendly, description, hardwareIds);

        /// <summary>
        /// Backslashes in the node id become '#', and the interface GUID is appended in braces,
        /// which its default ToString lacks. mouseHid gives
        /// \\?\HID#VID_046D&amp;PID_C077#6&amp;2B3C4D5E&amp;0&amp;0000#{guid}. The other arguments
        /// give the top-level page and usage, a button usage range and an optional hat with its
        /// logical range.
        /// </summary>
        public static nint plug(string node, Guid iface, uint type, ushort page, ushort usage, ushort buttonPage = 0, ushort usageMin = 1, ushort usageMax = 0, bool hat = false, int hatMin = 0, int hatMax = 0)
            => Win32Stub.stub_plug(node, @"\\?\" + node.Replace('\\', '#') + "#{" + iface + "}", iface, type, page, usage, buttonPage, usageMin, usageMax, hat, hatMin, hatMax);

        /// <summary>
        /// A report of the gamepad's layout: report ID, hat value, then two bytes of buttons.
        /// </summary>
        public static byte[] gamepadReport(byte hat, params int[] buttons)
        {
            var report = new byte[4];
            report[1] = hat;
            // Button b sets bit (b-1)%8 of byte 2+(b-1)/8. Button 1 is 0x01 in byte 2, button 8 is
            // 0x80 there, and button 9 is 0x01 in byte 3. Buttons above 16 index past the array
            // and throw IndexOutOfRangeException.
            foreach (var b in buttons) report[2 + (b - 1) / 8] |= (byte)(1 << ((b - 1) % 8));
            return report;
        }
    }
}
