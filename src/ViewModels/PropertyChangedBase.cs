using System.ComponentModel;

namespace EngineCommon.ViewModels
{
	public abstract class PropertyChangedBase: INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyOfPropertyChange( string propertyName )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
		}

		/// <summary>
		/// An empty property name tells WPF that every property changed.
		/// </summary>
		public void Refresh() => NotifyOfPropertyChange( string.Empty );
	}
}
