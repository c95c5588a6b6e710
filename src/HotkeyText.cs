using System.Text;
using Whisper;

namespace RawInput
{
	/// <summary>
	/// The text the hotkey editor shows for a raw hotkey.
	/// </summary>
	public sealed class HotkeyText
	{
		readonly string text;

		public HotkeyText( string text )
		{
			this.text = text;
		}

		public override string ToString() => text;
	}

	public static class HotkeyTextUtils
	{
		static readonly eKeyModifiers[] order = { eKeyModifiers.Control, eKeyModifiers.Alt, eKeyModifiers.Shift, eKeyModifiers.Windows };

		/// <summary>
		/// Each held modifier's name followed by '+', e.g. "Control+Shift+".
		/// </summary>
		public static StringBuilder printModifiers( this StringBuilder sb, eKeyModifiers modifiers )
		{
			foreach( var m in order )
				if( ( modifiers & m ) != 0 )
					sb.Append( m ).Append( '+' );
			return sb;
		}

		public static HotkeyText rawText( this StringBuilder sb, eKeyModifiers modifiers, in RawInputMessage message )
			=> new HotkeyText( sb.printModifiers( modifiers ).Append( message.payload ).ToString() );
	}
}
