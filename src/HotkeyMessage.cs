/*
 * Models raw input messages from mouse, keyboard and HID devices, turns a captured message into a
 * hotkey setup, and saves or loads messages in a binary form. A RawInputMessage holds the device
 * id and name, the interface, and a payload whose concrete type matches that interface.
 * hotkeySetup reduces the payload to a single command number or to a keyboard combo, and the
 * HotkeySetup constructor checks and normalizes that result. writeBinary and readBinary must keep
 * the same field order: id, device name, interface byte, then the payload.
 */
using System;

namespace RawInput
{
	/// <summary>
	/// Written as one byte in saved messages.
	/// </summary>
	public enum eRawInputInterface : byte
	{
		Mouse,
		Keyboard,
		HID
	}

	public readonly struct HotkeySetup
	{
		public readonly string id;
		public readonly uint command;
		public readonly eRawInputInterface iface;
		public readonly Whisper.eKeyModifiers modifiers;
		public readonly KeyboardKey[] keyboardCombo;

		public HotkeySetup(string id,uint command,eRawInputInterface iface,Whisper.eKeyModifiers modifiers,KeyboardKey[] keyboardCombo)
		{
			// Mouse and HID setups may not carry a combo, keyboard setups may not carry both a
			// nonzero command and a nonempty combo, and any other interface value is rejected.
			switch (iface)
			{
				case eRawInputInterface.Mouse:
				case eRawInputInterface.HID:
					if (keyboardCombo!=null) throw new ArgumentException();
					break;
				case eRawInputInterface.Keyboard:
					if (command!=0 && keyboardCombo!=null && keyboardCombo.Length!=0) throw new ArgumentException();
					// A one-key combo is folded into its packed command, so a single key is always
					// stored as a command with a null combo.
					if (keyboardCombo!=null && keyboardCombo.Length==1) { command=keyboardCombo[0].pack(); keyboardCombo=null; }
					break;
				default:
					throw new ArgumentException();
			}
			this.id=id;
			this.command=command;
			this.iface=iface;
			this.modifiers=modifiers;
			this.keyboardCombo=keyboardCombo;
		}
	}

	public readonly struct KeyEvent
	{
		public readonly ushort scanCode;
		public readonly ushort virtualKey;
		public readonly eKeyEventFlags flags;

		public KeyEvent(ushort scanCode,ushort virtualKey,eKeyEventFlags flags)
		{
			this.scanCode=scanCode;
			this.virtualKey=virtualKey;
			this.flags=flags;
		}

		internal KeyEvent(in RawKeyboard raw)
		{
			scanCode=raw.scanCode;
			virtualKey=raw.virtualKey;
			// Only the low three bits of the raw flags are kept, so the value is 0 to 7 and the
			// checked byte cast cannot overflow.
			flags=(eKeyEventFlags)checked((byte)((ushort)raw.flags&7));
		}

		internal bool released => (flags&eKeyEventFlags.Released)!=0;
		internal KeyboardKey key() => new KeyboardKey(scanCode,flags);
	}

	public readonly struct RawInputMessage
	{
		public readonly string id;
		public readonly string deviceName;
		public readonly eRawInputInterface iface;
		public readonly RawInputCommand payload;

		internal RawInputMessage(in DeviceNameID name,eRawInputInterface iface,RawInputCommand payload)
		{
			this.id=name.id;
			this.deviceName=name.name;
			this.iface=iface;
			this.payload=payload;
		}

		internal RawInputMessage(in DeviceNameID name,MouseCommand payload) : this(in name,eRawInputInterface.Mouse,payload) {}
		internal RawInputMessage(in DeviceNameID name,KeyboardCommand payload) : this(in name,eRawInputInterface.Keyboard,payload) {}
		internal RawInputMessage(in DeviceNameID name,HidCommand payload) : this(in name,eRawInputInterface.HID,payload) {}

		public override string ToString() => string.Format("{0} ({1}): {2}",deviceName,iface,payload);

		private bool isGameController()
		{
			if (iface!=eRawInputInterface.HID) return false;
			HidCommand hid=(HidCommand)payload;
			// A nonzero gamepad field makes sourceType return "Controller"; otherwise it returns
			// the interface name, such as "HID".
			return hid.gamepad!=0;
		}
		public string sourceType => isGameController() ? "Controller" : iface.ToString();

		public HotkeySetup hotkeySetup(Whisper.eKeyModifiers modifiers)
		{
			uint command;
			KeyboardKey[] keyboardCombo=null;

			switch (iface)
			{
				case eRawInputInterface.Mouse:
					command=(uint)((MouseCommand)payload).command;
					break;
				case eRawInputInterface.HID:
					command=((HidCommand)payload).usage;
					break;
				case eRawInputInterface.Keyboard:
					// Keyboard setups drop the supplied modifiers and store zero.
					modifiers=0;
					KeyEvent[] events=((KeyboardCommand)payload).events;
					// One event gives a packed command; two or more give a combo with command 0,
					// which passes the constructor check. An empty event array gives an empty
					// combo with command 0.
					if (events.Length==1)
					{
						command=events[0].key().pack();
					}
					else
					{
						command=0;
						keyboardCombo=new KeyboardKey[events.Length];
						for (int i=0;i<events.Length;++i) keyboardCombo[i]=events[i].key();
					}
					break;
				default:
					throw new ArgumentException();
			}

			return new HotkeySetup(id,command,iface,modifiers,keyboardCombo);
		}

		public void writeBinary(BufferWriter w)
		{
			w.write(id);
			w.write(deviceName);
			// The interface is written as one byte, and readBinary reads it back to choose which
			// payload reader to use.
			w.write((byte)iface);
			payload.write(w);
		}

		public static RawInputMessage readBinary(ref BufferReader r)
		{
			// The two strings are read in the order writeBinary wrote them.
			DeviceNameID name=new DeviceNameID(r.str(),r.str());
			eRawInputInterface iface=(eRawInputInterface)r.readByte();
			RawInputCommand payload;
			switch (iface)
			{
				case eRawInputInterface.Mouse: payload=MouseCommand.read(ref r); break;
				case eRawInputInterface.Keyboard: payload=KeyboardCommand.read(ref r); break;
				case eRawInputInterface.HID: payload=HidCommand.read(ref r); break;
				// An unknown interface byte stops the read with an exception.
				default: throw new ArgumentException();
			}
			return new RawInputMessage(in name,iface,payload);
		}
	}
}
