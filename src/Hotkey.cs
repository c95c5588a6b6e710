using System;
using System.Windows.Forms;

namespace Whisper
{
	/// <summary>
	/// The values of RegisterHotKey's MOD_ flags.
	/// </summary>
	[Flags]
	public enum eKeyModifiers
	{
		None = 0,
		Alt = 1,
		Control = 2,
		Shift = 4,
		Windows = 8
	}

	public abstract class Hotkey
	{
		public readonly eKeyModifiers modifiers;

		protected Hotkey( eKeyModifiers modifiers )
		{
			this.modifiers = modifiers;
		}
	}

	public readonly struct Win32HotkeyValue
	{
		public readonly Keys key;
		public readonly eKeyModifiers modifiers;

		public Win32HotkeyValue( Keys key, eKeyModifiers modifiers )
		{
			this.key = key;
			this.modifiers = modifiers;
		}

		public int virtualCode => (int)key;
	}

	public sealed class Win32Hotkey: Hotkey
	{
		public readonly Win32HotkeyValue hotkey;

		public Win32Hotkey( Win32HotkeyValue hotkey ) : base( hotkey.modifiers )
		{
			this.hotkey = hotkey;
		}
	}

	/// <summary>
	/// The app's window, which registers Win32 hotkeys.
	/// </summary>
	public interface iDictationHotkeyWindow
	{
		void validateHotkey( Win32HotkeyValue hotkey );
	}
}

namespace RawInput
{
	public sealed class RawInputHotkey: Whisper.Hotkey
	{
		public readonly RawInputMessage message;

		public RawInputHotkey( RawInputMessage message, Whisper.eKeyModifiers modifiers ) : base( modifiers )
		{
			this.message = message;
		}
	}

	/// <summary>
	/// The app's window, which receives WM_INPUT and hands it to the raw input it creates.
	/// </summary>
	public interface iRawHotkeyWindow
	{
		iRawInput createRawInput( iRawInputCallback callback );
	}

	public interface iRawInput
	{
		void observeAllEvents( bool observe );
		void validateHotkey( RawInputMessage message, Whisper.eKeyModifiers modifiers );
	}

	public interface iRawInputCallback
	{
		void hotkey();
		void hotkeyDeviceLost();
		void message( in RawInputMessage message );
	}
}
