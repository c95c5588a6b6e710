/*
 * View model for editing a hotkey that is either a Win32 virtual key or a raw input message, plus
 * modifier flags. It starts from an existing hotkey and replaces it on keyDown, or on raw input
 * that arrives while the raw input box is focused. setWin32 and setRaw each clear the other kind,
 * and a non-zero win32Code takes priority wherever both kinds are checked. The modifier properties
 * update the flags and rebuild the active description. result and validateHotkey build from
 * whichever kind is set and throw if neither is.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EngineCommon.ViewModels;
using Whisper;

namespace RawInput.ViewModels;

public sealed class HotkeyEditorVM : PropertyChangedBase, IDisposable, iRawInputCallback
{
	readonly iRawHotkeyWindow owner;

	public string keyDescription { get; private set; } = string.Empty;

	Whisper.eKeyModifiers modifiers;

	readonly StringBuilder stringBuilder = new();
	iRawInput rawInput;
	TextBox rawTextBox;

	public HotkeyEditorVM( Whisper.Hotkey hotkey, iRawHotkeyWindow owner )
	{
		this.owner = owner;
		// Modifiers are copied before setWin32 or setRaw runs, so the first description already
		// includes them.
		modifiers = hotkey.modifiers;
		if(hotkey is Whisper.Win32Hotkey win32)
			setWin32( win32.hotkey.virtualCode );
		else if(hotkey is RawInputHotkey raw)
			setRaw( raw.message );
	}

	int win32Code;
	RawInputMessage? rawHotkey;

	public bool modifiersEnabled { get; private set; }

	void setWin32( int virtualCode )
	{
		modifiersEnabled = true;
		this.win32Code = virtualCode;
		keyDescription = printKey();
		rawDescription = null;
		rawHotkey = null;
		rawDevice = null;
	}

	void setRaw( in RawInputMessage message )
	{
		modifiersEnabled = message.iface != eRawInputInterface.Keyboard; // keyboard modifiers is not fully functioning yet
		keyDescription = string.Empty;
		win32Code = 0;
		// Shows the device name followed by the source type in parentheses.
		rawDevice = message.deviceName + " (" + message.sourceType + ")"; 
		rawHotkey = message;
		rawDescription = makeText();
	}

	HotkeyText makeText()
		=> stringBuilder.Clear().rawText( modifiers, rawHotkey.Value );

	bool getMod( eKeyModifiers km ) => ( modifiers & km ) != 0;

	void setMod( eKeyModifiers km, bool val )
	{
		if(val)
			modifiers |= km;
		else
			modifiers &= ~km;

		// Only the description of the active kind is rebuilt and announced; with neither kind set,
		// only the flags change.
		if(win32Code != 0)
		{
			keyDescription = printKey();
			NotifyOfPropertyChange( nameof( keyDescription ) );
		}
		else if(rawHotkey.HasValue)
		{
			rawDescription = makeText();
			NotifyOfPropertyChange( nameof( rawDescription ) );
		}
	}

	public bool alt
	{
		get => getMod( eKeyModifiers.Alt );
		set => setMod( eKeyModifiers.Alt, value );
	}

	public bool control
	{
		get => getMod( eKeyModifiers.Control );
		set => setMod( eKeyModifiers.Control, value );
	}

	public bool shift
	{
		get => getMod( eKeyModifiers.Shift );
		set => setMod( eKeyModifiers.Shift, value );
	}

	public bool windows
	{
		get => getMod( eKeyModifiers.Windows );
		set => setMod( eKeyModifiers.Windows, value );
	}


	/// <summary>
	/// Uses the WinForms Keys name when the enum defines the code, otherwise "VK#" followed by the
	/// number. When any modifier is set, printModifiers writes the modifier prefix before the key
	/// name.
	/// </summary>
	string printKey()
	{
		// WPF has Key.ToString, but it's buggy and currently cannot be fixed
		int vk = win32Code;
		var keys = (System.Windows.Forms.Keys)vk;
		string keyName = System.Enum.IsDefined( typeof(System.Windows.Forms.Keys), keys ) ?
			keys.ToString() :
			$"VK#{vk}";

		if(modifiers == eKeyModifiers.None)
			return keyName;

		stringBuilder.Clear().printModifiers( modifiers );
		stringBuilder.Append( keyName );
		return stringBuilder.ToString();
	}

	internal void keyDown( Key wpfKey )
	{
		int vk = KeyInterop.VirtualKeyFromKey( wpfKey );
		setWin32( vk );
		// Refresh is used because setWin32 changes several bound properties at once.
		Refresh();
	}

	public void validateHotkey( Window window )
	{
		// A Win32 hotkey is validated by the owner cast to iDictationHotkeyWindow. A raw hotkey is
		// validated through a raw input instance created with no callback.
		if(win32Code != 0)
		{
			var hotkeyValue = new Win32HotkeyValue( (System.Windows.Forms.Keys)win32Code, modifiers );
			( (iDictationHotkeyWindow)owner ).validateHotkey( hotkeyValue );
		}
		else if(rawHotkey.HasValue)
			owner.createRawInput( null ).validateHotkey( rawHotkey.Value, modifiers );
		else
			throw new ApplicationException( "Neither win32 nor raw input hotkey is specified" );
	}

	internal void rawInputFocused()
	{
		// The raw input is created on first focus, with this view model as its callback, so
		// incoming messages reach message().
		if(rawInput == null)
			rawInput = owner.createRawInput( this );

		rawInput.observeAllEvents( true );
	}

	internal void rawInputUnfocused()
	{
		rawInput?.observeAllEvents( false );
	}

	internal void rawInputTextboxLoaded( TextBox textBox )
	{
		rawTextBox = textBox;
	}

	public void Dispose()
	{
		// Stops event observation only if a raw input was ever created.
		rawInput?.observeAllEvents( false );
	}

	void iRawInputCallback.hotkey()
	{
	}

	void iRawInputCallback.hotkeyDeviceLost()
	{
	}

	/// <summary>
	/// A message that passes the filter replaces the current hotkey, whatever kind it was.
	/// </summary>
	void iRawInputCallback.message( in RawInputMessage message )
	{
		if(shouldFilterMessage( message ))
			return;
		setRaw( message );
		Refresh();
	}

	/// <summary>
	/// HID messages are always accepted. Keyboard messages are dropped only when they carry exactly
	/// one event for Return, Tab or Escape. Other messages are accepted only while the mouse is
	/// over the raw input box, or always if that box has not loaded yet.
	/// </summary>
	bool shouldFilterMessage( in RawInputMessage message )
	{
		if(message.iface == eRawInputInterface.HID)
			return false;

		if(message.iface == eRawInputInterface.Keyboard)
		{
			var events = ( (KeyboardCommand)message.payload ).events;
			if(events.Length != 1)
				return false;
			var key = (System.Windows.Forms.Keys)events[0].virtualKey;
			if(key == System.Windows.Forms.Keys.Return)
				return true;
			if(key == System.Windows.Forms.Keys.Tab)
				return true;
			if(key == System.Windows.Forms.Keys.Escape)
				return true;
			return false;
		}

		if(rawTextBox == null)
			return false; // we need textbox to know if cursor is over main screen
		return !rawTextBox.IsMouseOver;
	}

	public HotkeyText rawDescription { get; private set; }
	/// <summary>
	/// Hidden, unlike Collapsed, keeps the element's layout space while it is invisible.
	/// </summary>
	public System.Windows.Visibility visRawHotkey => ( rawDescription != null ) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

	public string rawDevice { get; private set; }

	public Hotkey result()
	{
		// A non-zero win32Code wins even if a raw message was also set.
		if(win32Code != 0)
			return new Win32Hotkey( new Win32HotkeyValue( (System.Windows.Forms.Keys)win32Code, modifiers ) );
		else if(rawHotkey.HasValue)
		{
			var rawMessage = rawHotkey.Value;
			var mods = modifiers;
			if(rawMessage.iface == eRawInputInterface.Keyboard)
				mods = default; // drop the modifiers, they are incorporated in the keyboard message already 
			return new RawInputHotkey( rawMessage, mods );
		}
		else
			throw new ApplicationException( "Neither win32 nor raw input hotkey is specified" );
	}
}
