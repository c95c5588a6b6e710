// Declarations of the Windows stand-in's own exports (win32.c), through which the tests and the
// example plug device nodes and input devices into it and make their input. Not Windows.
using System;
using System.Runtime.InteropServices;

namespace RawInput.Stubs
{
    public static class Win32Stub
    {
        private const string dll = "user32.dll";

        public const uint typeMouse = 0, typeKeyboard = 1, typeHid = 2;
        public static readonly Guid busUsb = new Guid("9d7debbc-c85d-11d1-9eb4-006008c3a19a");
        public static readonly Guid busHid = new Guid("eeaf37d0-1963-47c4-aa48-72476db7cf49");
        public static readonly Guid interfaceHid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        public static readonly Guid interfaceKeyboard = new Guid("884b96c3-56ef-11d1-bc8c-00a0c91405dd");
        public static readonly Guid interfaceMouse = new Guid("378de44c-56ef-11d1-bc8c-00a0c91405dd");

        [DllImport(dll)]
        public static extern void stub_reset();

        /// <summary>
        /// Adds a device node. A null string leaves its property out, as does Guid.Empty for the
        /// bus type; hardwareIds holds one ID a line.
        /// </summary>
        [DllImport(dll)]
        public static extern int stub_node(string id, string? parentId, in Guid bus, string? service,
            string? busReportedDescription, string? friendlyName, string? description, string? hardwareIds);

        /// <summary>
        /// Plugs an input device into a node and returns its raw input handle. A HID device has
        /// buttons usageMin..usageMax on buttonPage (none when max &lt; min) and an optional hat.
        /// Its reports are: report ID 0, the hat's value byte if it has a hat, then a bit a button.
        /// </summary>
        [DllImport(dll)]
        public static extern nint stub_plug(string nodeId, string path, in Guid iface, uint type,
            ushort usagePage, ushort usage, ushort buttonPage, ushort usageMin, ushort usageMax,
            bool hasHat, int hatMin, int hatMax);

        [DllImport(dll)]
        public static extern void stub_unplug(nint device);

        /// <summary>
        /// Each returns the handle that a WM_INPUT's lParam carries.
        /// </summary>
        [DllImport(dll)]
        public static extern nint stub_keyboard(nint device, ushort scanCode, ushort flags, ushort virtualKey);

        [DllImport(dll)]
        public static extern nint stub_mouse(nint device, ushort buttonFlags, short wheelDelta);

        [DllImport(dll)]
        public static extern nint stub_hid(nint device, byte[] report, int size);
    }
}
