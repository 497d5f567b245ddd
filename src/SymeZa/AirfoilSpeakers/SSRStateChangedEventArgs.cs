namespace SymeZa.AirfoilSpeakers
{
    /// <summary>
    /// This object indicates what changed speakers have changed. The IDs in this object are not exhaustive; it only 
    /// indicates the speakers that have changed. 
    /// </summary>
	public class SSRStateChangedEventArgs
	{
		private SSRSource _sender;
		
		private string[] _changedIDs;

		/// <summary>
		/// The Slipstream Remote source on which the speaker state was changed
		/// </summary>
		public SSRSource Sender
		{
			get 
			{
				return _sender;
			}
		}

		/// <summary>
		/// Identifiers for speakers that have changed.
		/// </summary>
		public string[] ChangedIDs
		{
			get
			{
				// This returns the stored array itself, so one handler changing an element changes
				// it for every reader.
				return _changedIDs;
			}
		}

		/// <summary>
		/// Create an instance of the SSRStateChangedEventArgs
		/// </summary>
		/// <param name="sender">The source that changed speakers.</param>
		/// <param name="changedIdentifiers">Identifiers for speakers that have changed.</param>
		public SSRStateChangedEventArgs(SSRSource sender, string[] changedIdentifiers)
		{
			_sender = sender;
			// The array is kept as passed, not copied, and null is not rejected, so later edits by
			// the caller show up here.
			_changedIDs = changedIdentifiers;
		}
	}
}
