// Does the app window's part: plugs a keyboard, a mouse and a gamepad into the Windows stand-in,
// sends their input through the listener's window procedure, then saves the last message and
// reads it back.
using System;
using RawInput;
using RawInput.Stubs;

sealed class Program : iRawInputCallback
{
    const int WM_INPUT = 0x00FF;
    RawInputMessage last;

    public void hotkey() { }
    public void hotkeyDeviceLost() { }

    public void message(in RawInputMessage message)
    {
        Console.WriteLine("captured: " + message);
        last = message;
    }

    /// <summary>
    /// A HID device gets buttons 1 to buttons on the Button page and, with hat, a hat switch of 0 to 7.
    /// </summary>
    static nint plug(string node, Guid iface, uint type, ushort page, ushort usage, ushort buttons = 0, bool hat = false)
        => Win32Stub.stub_plug(node, @"\\?\" + node.Replace('\\', '#') + "#{" + iface + "}", iface, type, page, usage, 9, 1, buttons, hat, 0, 7);

    static void Main()
    {
        const string hub = @"USB\ROOT_HUB30\4&1", mouse = @"USB\VID_046D&PID_C077\5&1", pad = @"USB\VID_045E&PID_028E\0A1B";
        Win32Stub.stub_node(hub, null, Guid.Empty, "USBHUB3", null, null, "USB Root Hub", null);
        Win32Stub.stub_node(@"ACPI\PNP0303\4&1", null, Guid.Empty, "i8042prt", null, null, "Standard PS/2 Keyboard", @"ACPI\PNP0303");
        Win32Stub.stub_node(mouse, hub, Win32Stub.busUsb, "HidUsb", "USB Optical Mouse", null, "USB Input Device", null);
        Win32Stub.stub_node(@"HID\VID_046D&PID_C077\6&1", mouse, Win32Stub.busHid, "mouhid", null, null, "HID-compliant mouse", null);
        Win32Stub.stub_node(pad, hub, Win32Stub.busUsb, "usbccgp", null, null, "USB Composite Device", null);
        Win32Stub.stub_node(pad + "&MI_00", pad, Win32Stub.busUsb, "HidUsb", null, null, "USB Input Device", null);
        Win32Stub.stub_node(@"HID\VID_045E&PID_028E&MI_00\7&1", pad + "&MI_00", Win32Stub.busHid, null, null, null, "HID-compliant game controller", @"HID\VID_045E&PID_028E&MI_00");
        var keyboard = plug(@"ACPI\PNP0303\4&1", Win32Stub.interfaceKeyboard, Win32Stub.typeKeyboard, 1, 6);
        var mouseDevice = plug(@"HID\VID_046D&PID_C077\6&1", Win32Stub.interfaceMouse, Win32Stub.typeMouse, 1, 2);
        var gamepad = plug(@"HID\VID_045E&PID_028E&MI_00\7&1", Win32Stub.interfaceHid, Win32Stub.typeHid, 1, 5, 10, hat: true);

        var program = new Program();
        using var listener = new RawInputListener(1, null, program);
        listener.observeAllEvents(true);
        var handled = false;
        foreach (var input in new[] {
            Win32Stub.stub_keyboard(keyboard, 0x1D, 0, 0x11), // Ctrl down
            Win32Stub.stub_keyboard(keyboard, 0x2E, 0, 0x43), // C down
            Win32Stub.stub_keyboard(keyboard, 0x2E, 1, 0x43), // C up
            Win32Stub.stub_keyboard(keyboard, 0x1D, 1, 0x11), // Ctrl up
            Win32Stub.stub_mouse(mouseDevice, 0x0001, 0),     // left button down
            Win32Stub.stub_hid(gamepad, new byte[] { 0, 8, 0b1000, 0 }, 4) }) // hat centred, button 4
        {
            listener.wndProc(1, WM_INPUT, 0, input, ref handled);
        }

        var writer = new BufferWriter();
        program.last.writeBinary(writer);
        var saved = writer.result();
        var reader = new BufferReader(saved);
        var loaded = RawInputMessage.readBinary(ref reader);
        var setup = loaded.hotkeySetup(Whisper.eKeyModifiers.None);
        Console.WriteLine($"saved {saved.Length} bytes, loaded: {loaded}");
        Console.WriteLine($"hotkey: {setup.iface} 0x{setup.command:X} on {setup.id}");
    }
}
